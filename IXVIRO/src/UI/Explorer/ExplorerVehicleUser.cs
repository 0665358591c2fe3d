/*
 * Each instance is one row in an explorer list of vehicles, wrapping a VehicleBaseUser. The row is
 * a button with a selection toggle and six labels: name, company, route, passenger count out of
 * capacity, current passenger share, and quarterly average balance. The constructor caches the
 * balance, builds the controls, then hooks mouse events that show a PathArrow for the vehicle
 * while the row is hovered. Update refreshes the last three labels each call. The IExplorerItem
 * methods serve the explorer for filtering, counting, column sizing and sorting, and read
 * FilterCategory arrays whose slots 0–3 are passenger share, load, vehicle type and company.
 * Static helpers fill the vehicle tooltip with a balance chart and the route.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using IXVIRO.UI.Stats;
using JALVOTRO;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using PriraVio.Utility;

namespace IXVIRO.UI.Explorer;
public class ExplorerVehicleUser : IExplorerItem
{
    public bool Valid { get; set; }
    public bool Selected { get; set; }

    /// <summary>
    /// Fixed pixel width of the route column. GetSizes forces sizes[2] to this value, and the route
    /// label is wrapped in a radio control of this width.
    /// </summary>
    public const int Radio = 400;

    public VehicleBaseUser User { get; private set; }
    public Label[] Labels { get; private set; }

    private GameScene scene;
    private ExplorerUI<ExplorerVehicleUser> explorer;
    private Button main_button;
    private Grid main_grid;

    /// <summary>
    /// Cached quarter-average balance. It feeds label 5, sort ids 5 and 11, and the tie-break in
    /// BackupCompare, and it is refreshed on every Update.
    /// </summary>
    private long balance;

    private Image alt;
    private Image selection;
    private Image selection_icon;

    private PathArrow path;

    public Button Main_control { get { return main_button; } }
    public bool Valid_default { get { return true; } }

    public ExplorerUI<ExplorerVehicleUser> Explorer { get { return explorer; } }

    public ExplorerVehicleUser(VehicleBaseUser user, GameScene scene)
    {
        User = user;
        this.scene = scene;
        balance = User.Balance.GetQuarterAverage();

        // GetMainControl must run first because SetUpArrow attaches its handlers to main_button,
        // which is created there.
        GetMainControl();
        SetUpArrow(scene);
    }

    // Updating and selecting
    public void Update(GameScene scene, Company company)
    {
        // path is non-null only while the mouse is over the row, so the arrow only animates while
        // hovered.
        path?.Update(scene.UI.Frame_time, scene, 1f);

        // Labels 3 and 4 start empty and label 5 starts with the current month's balance. All
        // three show live values only after the first Update.
        Labels[3].Text = StrConversions.OutOf(User.Passengers.GetCount(), User.Passengers.Capacity);
        Labels[4].Text = StrConversions.Percent((float)User.Passengers.Current_passengers);
        balance = User.Balance.GetQuarterAverage();
        Labels[5].Text = StrConversions.GetBalanceWithPlus(balance, scene.currency, false);
        // A zero balance counts as positive, and only values below zero get the negative colour.
        Labels[5].Color = balance < 0 ? LabelPresets.Color_negative : LabelPresets.Color_positive;
    }
    /// <summary>
    /// Returns early when the state is unchanged, so the fade is not restarted. The method does not
    /// notify the explorer; the toggle button's handler does that.
    /// </summary>
    public void SetSelected(bool selected)
    {
        if (Selected == selected)
        {
            return;
        }

        Selected = selected;

        if (Selected)
        {
            selection_icon.Graphics = MainData.Icon_toggle_on;
            selection.SetAnimation(AnimationPresets.Opacity(0.4f, 0.2f, Keyframe.EaseOut));
        }
        else
        {
            selection_icon.Graphics = MainData.Icon_toggle_off;
            selection.SetAnimation(AnimationPresets.Opacity(0f, 0.2f, Keyframe.EaseIn));
        }
    }
    /// <summary>
    /// Invalid rows are skipped. A valid row increments its vehicle-type item in category 2 (0
    /// road, 1 train, 2 plane, 3 ship) and its company item in category 3, where the company
    /// entity's ID is used as the item index.
    /// </summary>
    public void FillCategories(FilterCategory[] categories)
    {
        if (!Valid)
        {
            return;
        }
        if (User is RoadVehicleUser)
        {
            categories[2].Items[0].IncreaseCount();
        }
        else if (User is TrainUser)
        {
            categories[2].Items[1].IncreaseCount();
        }
        else if (User is PlaneUser)
        {
            categories[2].Items[2].IncreaseCount();
        }
        else if (User is ShipUser)
        {
            categories[2].Items[3].IncreaseCount();
        }
        categories[3].Items[User.Entity_base.Company.Entity.ID].IncreaseCount();
    }
    public bool Matches(FilterCategory[] categories, GameScene scene, Company company, CityUser city)
    {
        // Items[0] and Items[1] hold the minimum and maximum. Current_passengers is scaled by 100
        // and truncated, so a value of 0.756 is tested as 75.
        if (!categories[0].MinMaxFits((int)(User.Passengers.Current_passengers * 100)))
        {
            return false;
        }

        // Filter train capacities by max capacity
        if (User.Entity_base is TrainEntity t)
        {
            // Trains measure load against Max_capacity, while other vehicles use Capacity. The
            // division is on integers, so 150 passengers out of 400 gives 37.
            if (!categories[1].MinMaxFits(100 * User.Passengers.GetCount() / t.Max_capacity))
            {
                return false;
            }
        }
        else if (!categories[1].MinMaxFits(100 * User.Passengers.GetCount() / User.Entity_base.Capacity))
        {
            return false;
        }
        // The type filter applies only when the category is active. A row of one of the four types
        // passes only if its own type item is selected.
        if (categories[2].HasSelected())
        {
            if (User is RoadVehicleUser && !categories[2].Items[0].Selected)
            {
                return false;
            }
            else if (User is TrainUser && !categories[2].Items[1].Selected)
            {
                return false;
            }
            else if ((User is PlaneUser) && !categories[2].Items[2].Selected)
            {
                return false;
            }
            else if ((User is ShipUser) && !categories[2].Items[3].Selected)
            {
                return false;
            }
        }
        // The company filter rejects rows whose company item is unselected, but only while the
        // category is active.
        if (categories[3].HasSelected() && !categories[3].Items[User.Entity_base.Company.Entity.ID].Selected)
        {
            return false;
        }
        return true;
    }
    public void SetExplorer(object explorer)
    {
        this.explorer = explorer as ExplorerUI<ExplorerVehicleUser>;
    }

    // General control data
    public void SetAlt(bool alt)
    {
        // Alternate rows get a faint 0.05 opacity background, and other rows get none.
        this.alt.Opacity = alt ? 0.05f : 0;
    }
    /// <summary>
    /// Each column is widened to this row's text width plus a margin on both sides, keeping the
    /// larger of that and the current entry. Slot 2 is then forced to Radio whatever the text
    /// width. sizes must not be longer than Labels.
    /// </summary>
    public void GetSizes(int[] sizes)
    {
        for (int i = 0; i < sizes.Length; i++)
        {
            sizes[i] = Math.Max((int)(Labels[i].GetSizeText.X + MainData.Margin_content * 2), sizes[i]);
        }
        sizes[2] = Radio;
    }
    /// <summary>
    /// Entry i goes to grid column i + 2 because columns 0 and 1 hold the toggle and a spacer. The
    /// last entry is not applied, so the final column keeps the weight sizing the grid was created
    /// with.
    /// </summary>
    public void SetSizes(int[] sizes)
    {
        for (int i = 0; i < sizes.Length - 1; i++)
        {
            main_grid.SetColumn(i + 2, SizeType.Pixels, sizes[i]);
        }
    }
    /// <summary>
    /// Valid rows count as smaller than invalid ones whatever the sort id. sort_id n from 0 to 5
    /// sorts by column n, and Labels.Length + n (6 to 11) reverses it. Text columns 0–2 are
    /// ascending at n, while columns 3–5 compare capacity, passenger share and balance with the
    /// larger value first at n. Ties go to BackupCompare, and an unknown id returns false.
    /// </summary>
    public bool Smaller(IExplorerItem item, int sort_id)
    {
        var v = (ExplorerVehicleUser)item;
        if (Valid != v.Valid)
        {
            return Valid.CompareTo(v.Valid) > 0;
        }
        else if (sort_id == 0)
        {
            int comparison = Labels[0].Text.CompareTo(v.Labels[0].Text);
            if (comparison == 0)
            {
                return BackupCompare(v);
            }
            return comparison < 0;
        }
        else if (sort_id == Labels.Length + 0)
        {
            int comparison = Labels[0].Text.CompareTo(v.Labels[0].Text);
            if (comparison == 0)
            {
                return BackupCompare(v);
            }
            return comparison > 0;
        }
        else if (sort_id == 1)
        {
            int comparison = Labels[1].Text.CompareTo(v.Labels[1].Text);
            if (comparison == 0)
            {
                return BackupCompare(v);
            }
            return comparison < 0;
        }
        else if (sort_id == Labels.Length + 1)
        {
            int comparison = Labels[1].Text.CompareTo(v.Labels[1].Text);
            if (comparison == 0)
            {
                return BackupCompare(v);
            }
            return comparison > 0;
        }
        else if (sort_id == 2)
        {
            int comparison = Labels[2].Text.CompareTo(v.Labels[2].Text);
            if (comparison == 0)
            {
                return BackupCompare(v);
            }
            return comparison < 0;
        }
        else if (sort_id == Labels.Length + 2)
        {
            int comparison = Labels[2].Text.CompareTo(v.Labels[2].Text);
            if (comparison == 0)
            {
                return BackupCompare(v);
            }
            return comparison > 0;
        }
        else if (sort_id == 3)
        {
            int comparison = User.Passengers.Capacity.CompareTo(v.User.Passengers.Capacity);
            if (comparison == 0)
            {
                return BackupCompare(v);
            }
            return comparison > 0;
        }
        else if (sort_id == Labels.Length + 3)
        {
            int comparison = User.Passengers.Capacity.CompareTo(v.User.Passengers.Capacity);
            if (comparison == 0)
            {
                return BackupCompare(v);
            }
            return comparison < 0;
        }
        else if (sort_id == 4)
        {
            int comparison = User.Passengers.Current_passengers.CompareTo(v.User.Passengers.Current_passengers);
            if (comparison == 0)
            {
                return BackupCompare(v);
            }
            return comparison > 0;
        }
        else if (sort_id == Labels.Length + 4)
        {
            int comparison = User.Passengers.Current_passengers.CompareTo(v.User.Passengers.Current_passengers);
            if (comparison == 0)
            {
                return BackupCompare(v);
            }
            return comparison < 0;
        }
        else if (sort_id == 5)
        {
            int comparison = balance.CompareTo(v.balance);
            if (comparison == 0)
            {
                return BackupCompare(v);
            }
            return comparison > 0;
        }
        else if (sort_id == Labels.Length + 5)
        {
            int comparison = balance.CompareTo(v.balance);
            if (comparison == 0)
            {
                return BackupCompare(v);
            }
            return comparison < 0;
        }
        return false;
    }
    /// <summary>
    /// Ties are broken by ascending balance and then by ascending user ID, so two rows only compare
    /// equal if they share an ID.
    /// </summary>
    private bool BackupCompare(ExplorerVehicleUser item)
    {
        int comparison = balance.CompareTo(item.balance);
        if (comparison == 0)
        {
            return User.ID.CompareTo(item.User.ID) < 0;
        }
        return comparison < 0;
    }

    // General
    private void GetMainControl()
    {
        // The grid has Labels.Length + 2 = 8 columns: the toggle, a spacer, and one column for
        // each label in order.
        Labels = new Label[6];
        int button_size = 32;

        main_button = ButtonPresets.Get(new ContentRectangle(0, 0, 0, button_size, 1), scene.Engine, out ControlCollection collection, null, MainData.Panel_button_hover, true, MainData.Sound_button_03_press, MainData.Sound_button_03_hover);
        main_button.Opacity = 0;
        main_button.horizontal_alignment = HorizontalAlignment.Stretch;
        main_button.OnMouseStillTime += () =>
        {
            GetTooltip(scene);
        };

        alt = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
        alt.Opacity = 0;
        collection.Transfer(alt);

        selection = new Image(ContentRectangle.Stretched, MainData.Panel_gradient_left);
        selection.Margin_local = new FloatSpace(0, 0);
        selection.Opacity = Selected ? 1 : 0;
        selection.Color = LabelPresets.Color_main;
        collection.Transfer(selection);

        main_grid = new Grid(ContentRectangle.Stretched, Labels.Length + 2, 1, SizeType.Weight);
        // After its first update the grid stops updating its children. Its own OnUpdate then
        // invokes only main_grid[2]'s handler, so the labels change only through this class's
        // Update.
        main_grid.OnFirstUpdate += () =>
        {
            main_grid.update_children = false;
        };
        main_grid.OnUpdate += () =>
        {
            main_grid[2].OnUpdate.Invoke();
        };
        collection.Transfer(main_grid);

        main_grid.SetColumn(0, SizeType.Pixels, MainData.Size_button);
        main_grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);

        // Toggler
        var b = ButtonPresets.IconBlack(new ContentRectangle(0, 0, MainData.Size_button, button_size, 1), Selected ? MainData.Icon_toggle_on : MainData.Icon_toggle_off, scene.Engine, null);
        collection.Transfer(b.Control);
        selection_icon = b.Icon;
        // Flips the selection and then registers or removes the row in the explorer's selection.
        // SetExplorer must have been called before the toggle is pressed.
        b.Control.OnButtonPress += () =>
        {
            SetSelected(!Selected);

            if (Selected)
            {
                explorer.AddSelected(this);
            }
            else
            {
                explorer.RemoveSelected(this);
            }
        };

        Label label = LabelPresets.GetDefault(User.GetName(), scene.Engine);
        label.Margin_local = new FloatSpace(MainData.Margin_content);
        main_grid.Transfer(label, 2, 0, 1, 1);
        Labels[0] = label;

        label = LabelPresets.GetDefault(User.Entity_base.Company.Entity.Translated_name, scene.Engine);
        label.Margin_local = new FloatSpace(MainData.Margin_content);
        main_grid.Transfer(label, 3, 0, 1, 1);
        Labels[1] = label;

        label = LabelPresets.GetDefault(GetCurrentRoute(User, scene), scene.Engine);
        label.Margin_local = new FloatSpace(MainData.Margin_content);
        var radio = LabelPresets.GetRadio(label, Radio, false, null);
        radio.Mouse_visible = false;
        main_grid.Transfer(radio, 4, 0, 1, 1);
        Labels[2] = label;

        label = LabelPresets.GetDefault("", scene.Engine);
        label.horizontal_alignment = HorizontalAlignment.Center;
        label.Margin_local = new FloatSpace(MainData.Margin_content);
        main_grid.Transfer(label, 5, 0, 1, 1);
        Labels[3] = label;

        label = LabelPresets.GetDefault("", scene.Engine);
        label.horizontal_alignment = HorizontalAlignment.Center;
        label.Margin_local = new FloatSpace(MainData.Margin_content);
        main_grid.Transfer(label, 6, 0, 1, 1);
        Labels[4] = label;

        label = LabelPresets.GetDefault(StrConversions.GetBalanceWithPlus(User.Balance.GetCurrentMonth(), scene.currency, false), scene.Engine);
        label.horizontal_alignment = HorizontalAlignment.Right;
        label.Margin_local = new FloatSpace(MainData.Margin_content);
        main_grid.Transfer(label, 7, 0, 1, 1);
        Labels[5] = label;
    }

    // Tooltip
    private void GetTooltip(GameScene scene)
    {
        // The tooltip is placed using the hub's longitude and the country of the hub's city.
        TooltipPreset tooltip = GeneralTooltips.GetVehicle(User.Entity_base, scene.Engine, 0, User.Hub.Longitude, scene.Cities[User.Hub.City].GetCountry(scene));
        AddVehicleInfo(tooltip, User, scene);
        tooltip.AddToControlRight(main_button);
    }
    /// <summary>
    /// Adds a balance chart, passing 12 in its settings and a value source of GetValue, coloured
    /// with the company's grid colour. Below it comes a numbered list of the route's cities. The
    /// method is static so other tooltips can reuse it for any vehicle.
    /// </summary>
    public static void AddVehicleInfo(TooltipPreset tooltip, VehicleBaseUser vehicle, GameScene scene)
    {
        tooltip.AddSeparator(null);
        tooltip.AddBoldLabel(Localization.GetGeneral("balance"));
        Company c = scene.Session.Companies[vehicle.Company];
        var graph = ChartLine.GetSingle(new GraphSettings(t => GetValue(t, vehicle), 12, -1, -1, 2, 2, 0)
        {
            update_tooltip = (t, s, id) =>
            {
                UpdateGraphTooltip(t, s, id, vehicle, scene);
            }
        }, true, c.GetGridColor());
        graph.vertical_alignment = VerticalAlignment.Top;
        graph.Margin_local = new FloatSpace(MainData.Margin_content);
        graph.Size_local = new Vector2(200, 100);
        tooltip.AddContent(graph, null, false);

        tooltip.AddSeparator(null);
        tooltip.AddBoldLabel(Localization.GetVehicle("route"));
        for (int i = 0; i < vehicle.Route.Instructions.Cities.Length; i++)
        {
            tooltip.AddStatsLine(vehicle.Route.Instructions.Cities[i].GetNameWithIcon(scene), (i + 1).ToString(), false, 0, (string)null);
        }
    }
    /// <summary>
    /// The chart calls this with the hovered point's id, which is used as the month offset from the
    /// session date. The header shows that month's balance. The efficiency line divides the stored
    /// value by 100 before formatting as a percent. The date, efficiency and passenger lines use
    /// the keys "date", "eff" and "pax", and the last two are computed lazily through lambdas.
    /// </summary>
    public static void UpdateGraphTooltip(TooltipPreset tooltip, GraphSettings settings, int id, VehicleBaseUser vehicle, GameScene scene)
    {
        DateOffset offset_date = new(scene.Session);
        offset_date.month_offset = id;
        tooltip.Header.Text = StrConversions.GetBalance(settings.get(id), scene.currency, false);
        tooltip.AddStatsLine(Localization.GetGeneral("time_date"), offset_date.ToString(), false, 0, "date");
        tooltip.AddSeparator("sep");
        tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), () => StrConversions.Percent(vehicle.Efficiency.Get(offset_date) / 100f), false, 0, "eff");
        tooltip.AddStatsLine(Localization.GetGeneral("passengers"), () => StrConversions.CleanNumber(vehicle.Throughput.Get(offset_date)), false, 0, "pax");
    }
    /// <summary>
    /// Steps beyond the vehicle's age return 0, so months before the vehicle existed plot as zero.
    /// For example, with Age 3, step 5 gives 0 and step 2 reads Balance.GetOffset(2).
    /// </summary>
    private static long GetValue(int step, VehicleBaseUser vehicle)
    {
        if (step > vehicle.Age)
        {
            return 0;
        }
        return vehicle.Balance.GetOffset(step);
    }
    /// <summary>
    /// Joins the route's city names with the arrow icon tag between them, so three cities A, B and
    /// C give "A &lt;!cicon_right&gt; B &lt;!cicon_right&gt; C". An empty route gives "".
    /// </summary>
    private static string GetCurrentRoute(VehicleBaseUser vehicle, GameScene scene)
    {
        string text = "";
        for (int i = 0; i < vehicle.Route.Instructions.Cities.Length; i++)
        {
            if (i > 0)
            {
                text += " <!cicon_right> ";
            }
            text += vehicle.Route.Instructions.Cities[i].GetNameWithIcon(scene);
        }
        return text;
    }
    /// <summary>
    /// Only one arrow exists at a time. It is created on mouse enter if absent, and destroyed and
    /// cleared on both mouse leave and close so it does not outlive the row.
    /// </summary>
    private void SetUpArrow(GameScene scene)
    {
        main_button.OnMouseEnter += () =>
        {
            if (path != null)
            {
                return;
            }

            path = new PathArrow(User, scene);
            path.strength = 2;
        };
        main_button.OnMouseLeave += () =>
        {
            path?.Destroy(scene, true);
            path = null;
        };
        main_button.OnClose += () =>
        {
            path?.Destroy(scene, true);
            path = null;
        };
    }
    /// <summary>
    /// Combines type and ID as type × 1,000,000 + ID, so type 2 with ID 37 gives 2000037. Values
    /// are distinct while IDs stay below 1,000,000.
    /// </summary>
    public override int GetHashCode()
    {
        return (int)User.Type * 1000000 + User.ID;
    }
}
