/*
 * Builds and runs a floating panel for one city. The constructor builds each section in turn:
 * country and hub row, level bar, company-trust bar (skipped in Discover mode), stats buttons, a
 * sortable destination list, and a bottom list that switches between travelers and traffic. Update
 * is hooked to the main control's update event and runs every frame. It compares cached state
 * (destinations_saved, sort_buffer, items, all_items) with the city's live data and rebuilds,
 * re-sorts or refreshes only what changed. Map arrows (PathArrow) are made for destinations and
 * for hovered rows and tooltips, advanced each frame, and destroyed on close or mouse leave.
 * Buying a hub is done by adding a command to the session's command queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.AI;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI.Explorer;
using IXVIRO.UI.Stats;
using JALVOTRO;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.UI.Floating
{
    /// <summary>
    /// Most visible values are read again each frame through OnUpdate lambdas that capture the
    /// control and its data, so the panel stays live without explicit refresh calls. The exception
    /// is the destination list and the bottom list, which are reconciled in Update.
    /// </summary>
    public class CityUI : IFloatUI
    {
        public CityUser City { get; private set; }
        public GameScene Scene { get; private set; }
        /// <summary>
        /// Holds the hub button from the latest GetInfo call. It is replaced each time the info row
        /// is rebuilt, for example when a hub appears or company info changes.
        /// </summary>
        public Button Button_hub { get; private set; }

        /// <summary>
        /// This field is static, so every open city panel shares one sort mode. Choosing a mode in
        /// one panel changes the order in all of them on their next update, and each constructor
        /// reloads it from UI history.
        /// </summary>
        static DestinationsSort destinations_sort;
        /// <summary>
        /// Snapshot of the destination cities, in the order of City.Destinations.Items, that the
        /// current list rows were built for. DestinationsSame compares it with the live list to
        /// choose between a cheap re-sort and a rebuild.
        /// </summary>
        GrowArray<CityUser> destinations_saved;
        /// <summary>
        /// Kept so that UpdateDestinations can scroll a chosen row into view after the list is
        /// built or changed.
        /// </summary>
        ScrollSettings destinations_scroll;
        ControlCollection destinations;
        ControlCollection travelers;
        /// <summary>
        /// The rows currently shown in the bottom list. Each entry owns a row control, and its
        /// counters are reset and refilled every frame by UpdateBottom.
        /// </summary>
        GrowArray<TravelersDest> items;
        /// <summary>
        /// Per-destination totals with no row control, filled by UpdateAllItems. SetUpArrows uses
        /// them to scale tooltip arrows for cities that may have no visible row.
        /// </summary>
        GrowArray<TravelersDest> all_items;
        bool show_travelers;
        /// <summary>
        /// Map arrows for the destination list. First comes one outgoing arrow per destination, in
        /// City.Destinations.Items order. After those come incoming arrows from interested cities
        /// that have no matching outgoing arrow. UpdateArrowColors depends on this order.
        /// </summary>
        GrowArray<PathArrow> arrows;
        /// <summary>
        /// Pairs each destination index with its row control. It is rebuilt whenever the
        /// destination rows change, and its fulfillment values are refreshed on every frame where
        /// the list is unchanged.
        /// </summary>
        GrowArray<DestinationLink> sort_buffer;
        /// <summary>
        /// Holder for the trust bar grid. It is only created by GetTrust, so it exists only outside
        /// Discover mode, which is also the only mode in which UpdateTrust runs.
        /// </summary>
        ControlCollection trust_collection;
        /// <summary>
        /// Order keeps the city's own destination order. Fulfillment puts the highest Percent first
        /// and breaks ties by original index.
        /// </summary>
        public enum DestinationsSort
        {
            Order,
            Fulfillment
        }
        /// <summary>
        /// The build calls run in panel order, top to bottom. show_travelers and the collections
        /// are set up first because GetDestinations and GetTravelers call UpdateDestinations and
        /// UpdateBottom, which read them at once.
        /// </summary>
        public CityUI(CityUser city, GameScene scene) : base(city, scene)
        {
            Scene = scene;
            City = city;
            // The travelers-or-traffic choice is remembered per city under "<city id>_st" and
            // defaults to travelers. ToggleBottom writes the same key.
            show_travelers = UIHistory.Get(city.City.City_id.ToString() + "_st", true);
            // Restores the shared sort mode. It defaults to 0, which is DestinationsSort.Order.
            destinations_sort = (DestinationsSort)UIHistory.Get("city_ds", 0);
            destinations_saved = new GrowArray<CityUser>(8);
            arrows = new GrowArray<PathArrow>(8);
            all_items = new GrowArray<TravelersDest>(8);
            AddHeader("<!cicon_city> " + city.Name);
            GetInfo();
            GetLevel();
            // The trust bar is only built outside Discover mode. Update checks the same mode
            // before calling UpdateTrust, so trust_collection is never touched when it was not
            // created.
            if (scene.Settings.Game_mode != GameMode.Discover)
            {
                GetTrust();
            }
            GetStats();
            GetDestinations();
            EndBack();
            GetTravelers();
            Finalize(600);
            // From here on, Update runs each frame while the panel exists, keeping the arrows,
            // destination list, bottom list and trust bar in sync with the city.
            Main_control.OnUpdate += Update;
            // No open sound plays while a save is loading, so panels restored during loading stay
            // silent. A city with a sea plays the port variant.
            if (!WorldSaving.loading)
            {
                if (city.Sea != null)
                {
                    MainData.Sound_city_port.Play();
                }
                else
                {
                    MainData.Sound_city.Play();
                }
            }
            // Ties the destination arrows' lifetime to the panel, so they are removed from the
            // scene when it closes.
            Main_control.OnClose += DestroyArrows;
        }
        /// <summary>
        /// Per-frame refresh. The order is: header (only on a company-info change), arrow colors,
        /// destination list, bottom list, then trust.
        /// </summary>
        void Update()
        {
            // While the panel is closing or detached, the only work is shrinking the arrows. Each
            // frame multiplies strength by the current opacity, so at opacity 0.5 a strength of 4
            // becomes 2 and then 1. The arrows fade with the panel until DestroyArrows runs on
            // close.
            if (Main_control.Closing || Main_control.Ui == null)
            {
                for (int i = 0; i < arrows.Count; i++)
                {
                    arrows[i].strength *= Main_control.Opacity;
                }
                return;
            }
            // The info row holds company logos and colors, so it is rebuilt only when the session
            // flags a company-info change.
            if (Scene.Session.Commands.company_info_changed)
            {
                GetInfo();
            }
            UpdateArrowColors();
            UpdateDestinations();
            UpdateBottom();
            if (Scene.Settings.Game_mode != GameMode.Discover)
            {
                UpdateTrust();
            }
        }
        /// <summary>
        /// Recolors every destination arrow from how well that link is fulfilled, and fades all of
        /// them when the panel is less prominent.
        /// </summary>
        void UpdateArrowColors()
        {
            // The base alpha is 90% of the panel opacity. It drops to 75% while a scene action is
            // active and to 25% while nested UI is open. With full opacity and both conditions
            // true, the result is 0.9 × 0.75 × 0.25 ≈ 0.17.
            float percent = Main_control.Opacity * 0.9f;
            if (Scene.Action != null)
            {
                percent *= 0.75f;
            }
            if (Main_control.Ui != null && Main_control.Ui.Nested_count > 0)
            {
                percent *= 0.25f;
            }
            for (int i = 0; i < arrows.Count; i++)
            {
                arrows[i].Update(Scene.Session.Delta, Scene, 1f);
                float percent_other = 0f;
                // Indices below the destination count are the outgoing arrows, because
                // GenerateArrows adds them first and in the same order as City.Destinations.Items.
                if (i < City.Destinations.Items.Count)
                {
                    percent_other = (float)City.Destinations.Items[i].Percent;
                    // If the target city also wants to travel back here, the color uses the
                    // average of both directions. For example, 0.6 here and 0.8 back gives 0.7.
                    if (arrows[i].To.Destinations.GetLevel(City.City) > 0)
                    {
                        percent_other += arrows[i].To.Destinations.GetProgress(City);
                        percent_other /= 2;
                    }
                }
                else
                {
                    // The remaining arrows are incoming ones, colored only by the origin city's
                    // progress toward this city.
                    percent_other = arrows[i].From.Destinations.GetProgress(City);
                }
                // A fully satisfied link is drawn in the muted stats color at half alpha. Anything
                // lower blends from negative to positive, so 0.25 sits a quarter of the way toward
                // the positive color.
                if (percent_other >= 1)
                {
                    arrows[i].color = LabelPresets.Color_stats * percent * 0.5f;
                }
                else
                {
                    arrows[i].color = Color.Lerp(LabelPresets.Color_negative, LabelPresets.Color_positive, percent_other) * percent;
                }
            }
        }
        /// <summary>
        /// Removes every destination arrow from the scene and empties the list. It is called on
        /// close and before each regeneration, so arrows never pile up.
        /// </summary>
        void DestroyArrows()
        {
            for (int i = 0; i < arrows.Count; i++)
            {
                arrows[i].Destroy(Scene, true);
            }
            arrows.Clear();
        }
        /// <summary>
        /// Rebuilds the destination arrows from scratch. Colors start transparent and are set at
        /// the end by UpdateArrowColors.
        /// </summary>
        void GenerateArrows()
        {
            DestroyArrows();
            for (int i = 0; i < City.Destinations.Items.Count; i++)
            {
                arrows.Add(new PathArrow(City, City.Destinations.Items[i].Destination.User, new NewRouteSettings(-1), Scene));
                arrows.Last.color = Color.Transparent;
                // Outgoing strength is the destination level. If the target city is among this
                // city's cities of interest, its level back toward this city is added. For
                // example, a level 3 link out plus a level 2 link back gives strength 5.
                arrows.Last.strength = City.Destinations.Items[i].Level;
                int interest_index = City.Cities_interest.Find(City.Destinations.Items[i].Destination.User);
                if (interest_index >= 0)
                {
                    arrows.Last.strength += City.Cities_interest[interest_index].Destinations.GetLevel(City.City);
                }
            }
            for (int i = 0; i < City.Cities_interest.Count; i++)
            {
                // An incoming arrow is added only for interested cities that this city has no
                // destination level toward. Two-way pairs are already covered by the combined
                // outgoing arrow from the first loop.
                if (City.Destinations.GetLevel(City.Cities_interest[i].City) <= 0)
                {
                    arrows.Add(new PathArrow(City.Cities_interest[i], City, new NewRouteSettings(-1), Scene));
                    arrows.Last.color = Color.Transparent;
                    arrows.Last.strength = City.Cities_interest[i].Destinations.GetLevel(City.City);
                }
            }
            UpdateArrowColors();
        }
        /// <summary>
        /// Builds the top row as a 3×2 grid. Column 0 is the country flag button, column 2 is the
        /// hub button, and column 1 holds a shaded background with the country name. The side
        /// columns are three buttons wide and the middle takes the remaining weight.
        /// </summary>
        void GetInfo()
        {
            Grid grid_info = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button * 2), 3, 2, SizeType.Weight);
            grid_info.Margin_local = new FloatSpace(MainData.Margin_content, 0f);
            grid_info.SetColumn(0, SizeType.Pixels, MainData.Size_button * 3);
            grid_info.SetColumn(2, SizeType.Pixels, MainData.Size_button * 3);
            grid_info.mouse_pass = false;
            AddControl(grid_info, "info");
            grid_info.OnMouseStillTime += () => { };
            Country country = City.City.GetCountry(Scene);
            // The flag sprite is looked up from the country's ISO 3166-1 code with the "icon_"
            // prefix and "_x2" suffix.
            ISpriteUI country_sprite = Scene.Engine.Data.GetSprite("icon_" + country.ISO3166_1 + "_x2");
            Button button_country = ButtonPresets.Icon(new ContentRectangle(0, 0, country_sprite.Width, country_sprite.Height), country_sprite, Scene.Engine).Control;
            button_country.horizontal_alignment = HorizontalAlignment.Center; button_country.vertical_alignment = VerticalAlignment.Center;
            grid_info.Transfer(button_country, 0, 0, 1, 2);
            // Opens the country panel, unless that country is already selected.
            button_country.OnButtonPress += () => {
                if (!Scene.Selection.IsSelected(country))
                {
                    Scene.Selection.AddUI(new CountryUI(country, Scene));
                }
            };

            Button _hub;
            ControlCollection _hub_content;
            // Picks the hub button style. With no hub it uses the cheat style if the player has
            // cheats and green otherwise. With a hub it uses black. UpdateHubIcon relies on the
            // green graphic to notice that a hub has just appeared.
            if (City.Hubs.Count == 0)
            {
                if (Scene.Session.GetPlayer().Cheats)
                {
                    _hub = ButtonPresets.GetCheat(ContentRectangle.Stretched, Scene.Engine, out _hub_content);
                }
                else
                {
                    _hub = ButtonPresets.GetGreen(ContentRectangle.Stretched, Scene.Engine, out _hub_content);
                }
            }
            else
            {
                _hub = ButtonPresets.GetBlack(ContentRectangle.Stretched, Scene.Engine, out _hub_content);
            }
            _hub.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
            grid_info.Transfer(_hub, 2, 0, 1, 2);
            // Inner collection for the hub icon. UpdateHubIcon fills it every frame and uses its
            // child count as state.
            ControlCollection _images = new ControlCollection(ContentRectangle.Stretched);
            _hub_content.Transfer(_images);
            _hub.OnUpdate += () => UpdateHubIcon(_images);
            _hub.OnMouseStillTime += () => GetHubTooltip(_hub);
            // Pressing the button either opens the existing hub or starts buying one, as decided
            // in OpenHub.
            _hub.OnButtonPress += OpenHub;

            Image fill = new Image(ContentRectangle.Stretched, MainData.Panel_settings_shadow);
            fill.Margin_local = new FloatSpace(0, MainData.Margin_content);
            fill.Opacity = 0.5f;
            grid_info.Transfer(fill, 1, 0, 1, 2);

            LongText label = LabelPresets.GetText(country.Name.GetTranslation(Localization.Language), Scene.Engine, 280);
            label.horizontal_alignment = HorizontalAlignment.Center; label.vertical_alignment = VerticalAlignment.Center;
            label.Font = MainData.Font_bold.Get(Scene.Engine);
            label.custom = LongText.Custom.Center_alignment;
            grid_info.Transfer(label, 1, 0, 1, 2);
            Button_hub = _hub;
        }
        /// <summary>
        /// Keeps the hub button's icon in line with whether the city has a hub. Two children means
        /// the company logo is shown (back and front), and one child means the storage icon is
        /// shown. A change is handled only when the count does not match the current state.
        /// </summary>
        void UpdateHubIcon(ControlCollection content)
        {
            if (content.Closing || content.Ui == null)
            {
                return;
            }
            if (content.Count != 2 && City.Hubs.Count > 0)
            {
                // Goes two parents up from the icon collection to reach the hub button. If that
                // button still has the green buy style while a hub now exists, GetInfo rebuilds
                // the whole row so the button becomes black, and the logo is drawn on a later
                // frame.
                Button button = content.Parent.Parent as Button;
                if (button != null && button.Graphics == MainData.Panel_button_green)
                {
                    GetInfo();
                    return;
                }
                content.ClearWithAnimation();
                // The logo comes from the owner of the first hub. The back layer is tinted with
                // the company's secondary color and the front with its main color, both at half
                // zoom.
                Company comp = Scene.Session.Companies[City.Hubs[0].Company];
                Image image_back = new Image(MainData.Logos_back[comp.Info.Logo]);
                image_back.horizontal_alignment = HorizontalAlignment.Center; image_back.vertical_alignment = VerticalAlignment.Center;
                image_back.Color = comp.Color_secondary;
                image_back.Zoom_local = 0.5f;
                content.Transfer(image_back);
                Image image_front = new Image(MainData.Logos_front[comp.Info.Logo]);
                image_front.horizontal_alignment = HorizontalAlignment.Center; image_front.vertical_alignment = VerticalAlignment.Center;
                image_front.Color = comp.Color_main;
                image_front.Zoom_local = 0.5f;
                content.Transfer(image_front);
            }
            else if (content.Count != 1 && City.Hubs.Count == 0)
            {
                content.ClearWithAnimation();
                Image image = new Image(MainData.Icon_storage.Upscale);
                image.horizontal_alignment = HorizontalAlignment.Center; image.vertical_alignment = VerticalAlignment.Center;
                content.Transfer(image);
                Animation animation = AnimationPresets.Opacity(0.75f, 0.75f, (p) => { return Keyframe.EaseInOut(p); });
                animation.Keyframes[0].AddKeyframe(new Keyframe(1f, (p) => { return Keyframe.EaseInOut(p); }), 0.75f);
                animation.loop = true;
                image.SetAnimation(animation);
            }
        }

        /// <summary>
        /// Builds the company-trust strip: a gray background with a faint "company trust" label and
        /// trust_collection layered on top. UpdateTrust fills trust_collection with the colored
        /// bar.
        /// </summary>
        void GetTrust()
        {
            ControlCollection _trust = new ControlCollection(new ContentRectangle(0f, 0f, 0f, 18));
            _trust.horizontal_alignment = HorizontalAlignment.Stretch;
            _trust.Margin_local = new FloatSpace(MainData.Margin_content_items, 0f);
            _trust.mouse_pass = false;
            AddControl(_trust, "trust");
            _trust.OnMouseStillTime += () =>
            {
                Country country = City.City.GetCountry(Scene);
                TooltipPreset tooltip = GeneralTooltips.GetTrust(Scene.Engine);
                // The tooltip lists companies from highest to lowest trust with alternating row
                // shading. Each value is a lambda, so it keeps updating while the tooltip is open.
                if (City.Trust.Items.Count > 0)
                {
                    tooltip.AddSeparator();
                    GrowArray<CompanyTrust.TrustItem> sorted = new GrowArray<CompanyTrust.TrustItem>(8);
                    sorted.Add(City.Trust.Items);
                    sorted.Sort((a, b) =>
                    {
                        return a.trust > b.trust;
                    });
                    for (int i = 0; i < sorted.Count; i++)
                    {
                        CompanyTrust.TrustItem item = sorted[i];
                        tooltip.AddStatsLine(Scene.Session.Companies[item.Company].GetName(), () =>
                        {
                            return StrConversions.Percent((float)City.Trust.GetPercent(item.Company));
                        }, i % 2 == 1);
                        // After the company that dominates the country, an extra indented line
                        // shows the country trust bonus, given as Country_trust_bonus divided by
                        // 10 and shown as a percent change.
                        if (item.Company == country.Dominated)
                        {
                            tooltip.AddStatsLine(Localization.GetCity("country_trust"), StrConversions.PercentChange(MainData.Defaults.Country_trust_bonus / 10f), i % 2 == 1, 1);
                        }
                    }
                }
                tooltip.AddToControlAuto(_trust);
            };
            Panel label_back = new Panel(ContentRectangle.Stretched, MainData.Panel_fill_box_back);
            label_back.use_multi_texture = true;
            label_back.Mouse_visible = false;
            label_back.Color = Color.Gray;
            _trust.Transfer(label_back);
            ControlCollection label_content = new ControlCollection(ContentRectangle.Stretched);
            label_back.TransferContent(label_content);
            Label label = LabelPresets.GetBold(Localization.GetCity("company_trust"), Scene.Engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            label.Zoom_local = 0.9f; label.Opacity = 0.5f;
            label_content.Transfer(label);
            trust_collection = new ControlCollection(ContentRectangle.Stretched);
            label_content.Transfer(trust_collection);
        }
        /// <summary>
        /// Draws trust as one bar per company, with a fixed-width spacer between neighbours. Three
        /// companies give 3 × 2 − 1 = 5 columns: bars in 0, 2 and 4 and spacers in 1 and 3. No
        /// companies gives −1, and the strip is cleared.
        /// </summary>
        void UpdateTrust()
        {
            int column_count = City.Trust.Items.Count * 2 - 1;
            Grid grid = trust_collection.Items[0] as Grid;
            if (column_count < 1)
            {
                trust_collection.ClearWithAnimation();
                return;
            }
            // The grid is rebuilt only when the number of companies changes. On other frames only
            // the column weights and colors are rewritten.
            if (grid == null || grid.Columns_count != column_count)
            {
                trust_collection.ClearWithAnimation();
                grid = new Grid(ContentRectangle.Stretched, column_count, 1, SizeType.Weight);
                trust_collection.Transfer(grid);
                for (int i = 0; i < grid.Columns_count; i += 2)
                {
                    // Each bar column gets a back image and a front image, added in that order.
                    grid.Transfer(new Image(ContentRectangle.Stretched, MainData.Panel_trust_back), i, 0, 1, 1);
                    grid.Transfer(new Image(ContentRectangle.Stretched, MainData.Panel_trust_front), i, 0, 1, 1);
                }
                for (int i = 1; i < grid.Columns_count; i += 2)
                {
                    grid.SetColumn(i, SizeType.Pixels, MainData.Margin_content_items);
                }
            }
            // Each bar's weight is that company's trust value, so bar widths are proportional. For
            // example, trusts 30 and 10 split the bar space 3:1. Since each bar added two children
            // and i steps by 2, grid[i] and grid[i + 1] are that company's back and front images,
            // colored with its main and secondary colors.
            for (int i = 0; i < grid.Columns_count; i += 2)
            {
                int index = i / 2;
                grid.SetColumn(i, SizeType.Weight, City.Trust.Items[index].trust);
                grid[i].Color = Scene.Session.Companies[City.Trust.Items[index].Company].Color_main;
                grid[i + 1].Color = Scene.Session.Companies[City.Trust.Items[index].Company].Color_secondary;
            }
        }

        /// <summary>
        /// Builds the city level bar. A dim background shows the "level" label, a thin dark marker
        /// at last month's progress, and a star count on the right. On top, a fill panel widens
        /// with current progress. Inside the fill, a scissored container repeats the label and
        /// count in the secondary color, so text under the filled part is drawn in the other color
        /// and clipped to the fill width.
        /// </summary>
        void GetLevel()
        {
            ControlCollection _level = new ControlCollection(new ContentRectangle(0, 0, 0, MainData.Size_button));
            _level.horizontal_alignment = HorizontalAlignment.Stretch;
            _level.Margin_local = new FloatSpace(MainData.Margin_content_items, 0f);
            _level.mouse_pass = false;
            AddControl(_level, "level");
            _level.OnMouseStillTime += () =>
            {
                TooltipPreset tooltip = TooltipPreset.Get(Localization.GetCity("level"), Scene.Engine);
                tooltip.AddDescription(Localization.GetInfo("city"));
                tooltip.AddSeparator();
                tooltip.AddStatsLine(Localization.GetCity("level"), () => "<!cicon_star> " + StrConversions.OutOf(City.Level, Scene.Max_level_city));
                // Progress and last month are lambdas, so the tooltip values stay live while it is
                // shown.
                tooltip.AddStatsLine(Localization.GetGeneral("progress"), () => StrConversions.Percent(City.Destinations.GetProgress()));
                tooltip.AddStatsLine(Localization.GetVehicle("last_month"), () => StrConversions.Percent(City.Destinations.GetProgressLast()), true, 1);
                tooltip.AddToControlAuto(_level);
            };
            Panel _fill = new Panel(ContentRectangle.Stretched, MainData.Panel_fill_box_back);
            _fill.use_multi_texture = true;
            _fill.Mouse_visible = false;
            _level.Transfer(_fill);
            Label lvl = LabelPresets.GetDefault(Localization.GetCity("level"), Scene.Engine);
            lvl.Margin_local = new FloatSpace(MainData.Margin_content);
            lvl.Color *= 0.5f;
            _level.Transfer(lvl);
            Image _last = new Image(new ContentRectangle(0f, 0f, 4f, 0f), MainData.Panel_empty);
            _last.vertical_alignment = VerticalAlignment.Stretch;
            _last.Color = Color.Black * 0.5f;
            _level.Transfer(_last);
            Label _count = LabelPresets.GetBold("", Scene.Engine);
            _count.horizontal_alignment = HorizontalAlignment.Right;
            _count.Margin_local = new FloatSpace(MainData.Margin_content);
            _level.Transfer(_count);
            _fill = new Panel(ContentRectangle.Zero, MainData.Panel_fill_box);
            _fill.vertical_alignment = VerticalAlignment.Stretch;
            _fill.use_multi_texture = true;
            _fill.Opacity = 0f;
            _fill.Mouse_visible = false;
            _level.Transfer(_fill);
            ControlContainer _fill_container = new ControlContainer(ContentRectangle.Stretched);
            _fill_container.Use_scissors = true;
            _fill_container.mouse_pass = false;
            _fill.TransferContent(_fill_container);
            ControlCollection _fill_content = new ControlCollection(ContentRectangle.Stretched);
            _fill_container.TransferContent(_fill_content);
            lvl = LabelPresets.GetDefault(Localization.GetCity("level"), Scene.Engine, LabelPresets.Color_secondary);
            lvl.Margin_local = new FloatSpace(MainData.Margin_content);
            lvl.Color *= 0.75f;
            _fill_content.Transfer(lvl);
            Label _count_a = LabelPresets.GetBold("", Scene.Engine, LabelPresets.Color_secondary);
            _count.Margin_local = new FloatSpace(MainData.Margin_content);
            _fill_content.Transfer(_count_a);

            // Seeds the smoothed progress with the current value, so the bar does not grow from
            // zero when the panel opens.
            float _p = City.Destinations.GetProgress();
            _level.OnUpdate += () =>
            {
                // Centers the 4 px marker on last month's progress and clamps it inside the bar.
                // On a 200 px bar at 0.5 it lands at 98.
                float _location_x = _level.Size_local.X * City.Destinations.GetProgressLast() - _last.Size_local.X / 2;
                _last.Location_local = new Vector2(Math.Clamp(_location_x, 0, _level.Size_local.X - _last.Size_local.X), 0);
                // The marker fades within 10 px of either end of the bar. At x = 5 it has opacity
                // 0.5, and on a 200 px bar at x = 195 it is also 0.5.
                if (_location_x > 10)
                {
                    _last.Opacity = Math.Clamp((_level.Size_local.X - _location_x) / 10, 0, 1);
                }
                else
                {
                    _last.Opacity = Math.Clamp(_location_x / 10, 0, 1);
                }
                // Exponential smoothing: each frame moves 25% of the way toward the real progress.
                // From 0.2 toward 0.6 it goes 0.3, then 0.375, and so on.
                _p = _p * 0.75f + City.Destinations.GetProgress() * 0.25f;
                _fill.Size_local = new Vector2(_level.Size_local.X * _p, 0);
                _count.Text = "<!cicon_star> " + StrConversions.CleanNumber(City.Level);
                _count_a.Text = _count.Text;
                // The secondary count lives inside the fill, which is narrower than the bar. It is
                // therefore placed by hand at the same right-aligned x as the main count, measured
                // from the full bar width, so the two overlap exactly.
                _count_a.Location_local = new Vector2(_level.Size_local.X - MainData.Margin_content - _count_a.Size_local_total.X, 0);
                // The fill is hidden below 1% and fades in linearly up to 4%, which avoids a
                // sliver of panel at tiny widths. For example, 2.5% gives opacity 0.5.
                if (_p < 0.01f)
                {
                    _fill.Opacity = 0f;
                }
                else if (_p < 0.04f)
                {
                    _fill.Opacity = (_p - 0.01f) / 0.03f;
                }
                else
                {
                    _fill.Opacity = 1f;
                }
            };
        }

        /// <summary>
        /// Builds three stat buttons in one row. The first shows indirect capacity, the second
        /// shows vehicle and route counts, and the third shows infrastructure buildings; in demo
        /// mode the third column is set to zero width.
        /// </summary>
        void GetStats()
        {
            Grid grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 3, 1, SizeType.Weight);
            grid.horizontal_alignment = HorizontalAlignment.Stretch;
            grid.Margin_local = new FloatSpace(0f, MainData.Margin_content, 0, 0);
            AddControl(grid, "stats");
            grid.SetColumn(2, SizeType.Pixels, MainData.Size_button * 3);

            ButtonItem _capacity = ButtonPresets.TextBlack(ContentRectangle.Stretched, "<!cicon_passenger>", Scene.Engine);
            _capacity.Control.Margin_local = new FloatSpace(MainData.Margin_content, 0, MainData.Margin_content_items / 2, 0);
            grid.Transfer(_capacity.Control, 0, 0, 1, 1);
            // Puts a scissored container at the bottom of the capacity button's label collection.
            // It holds two images sized to the whole button and is clipped to a width equal to the
            // used share of capacity, so it reads as a fill bar behind the label.
            ControlContainer _trim = new ControlContainer(ContentRectangle.Zero);
            _trim.vertical_alignment = VerticalAlignment.Stretch; _trim.Use_scissors = true;
            ControlCollection parent = _capacity.Label.Parent as ControlCollection;
            parent.Transfer(_trim); parent.MoveToBottom(_trim);
            parent = new ControlCollection(ContentRectangle.Stretched);
            _trim.TransferContent(parent);
            Image _progress_a = new Image(ContentRectangle.Zero, MainData.Panel_empty);
            _progress_a.Color = LabelPresets.Color_negative * 0.5f;
            parent.Transfer(_progress_a);
            Image _progress_b = new Image(ContentRectangle.Zero, MainData.Panel_highlight);
            _progress_b.Color = LabelPresets.Color_negative;
            parent.Transfer(_progress_b);

            ButtonItem _info = ButtonPresets.TextBlack(ContentRectangle.Stretched, "<!cicon_locate>", Scene.Engine);
            _info.Control.Margin_local = new FloatSpace(MainData.Margin_content_items / 2, 0);
            grid.Transfer(_info.Control, 1, 0, 1, 1);

            if (Scene.Demo)
            {
                grid.SetColumn(2, SizeType.Pixels, 0);
            }
            else
            {
                ButtonItem _buildings = ButtonPresets.TextBlack(ContentRectangle.Stretched, "<!cicon_city>", Scene.Engine);
                _buildings.Control.Margin_local = new FloatSpace(MainData.Margin_content_items / 2, 0, MainData.Margin_content, 0);
                grid.Transfer(_buildings.Control, 2, 0, 1, 1);
                // The building count is the first hub's CalculateBuildings out of the city
                // capacity. Without a hub it shows 0 out of the capacity.
                _buildings.Control.OnUpdate += () =>
                {
                    if (City.Hubs.Count > 0)
                    {
                        _buildings.Label.Text = StrConversions.OutOf(City.Hubs[0].CalculateBuildings(), City.Capacity) + " <!cicon_city>";
                    }
                    else
                    {
                        _buildings.Label.Text = StrConversions.OutOf(0, City.Capacity) + " <!cicon_city>";
                    }
                };
                _buildings.Control.OnButtonPress += OpenHub;
                _buildings.Control.OnMouseStillTime += () =>
                {
                    TooltipPreset tooltip = TooltipPreset.Get(Localization.GetInfrastructure("infrastructure"), Scene.Engine);
                    tooltip.AddDescription(Localization.GetInfo("infrastructure"));
                    tooltip.AddToControlAutoVertical(_buildings.Control);
                };
            }

            // The capacity and info buttons are both refreshed from this one update handler on the
            // info button.
            _info.Control.OnUpdate += () =>
            {
                _progress_a.Size = _progress_b.Size = _capacity.Control.Size_local;
                // The clip width is used over max indirect capacity times the button width. For
                // example, 30 of 120 on a 200 px button gives 50 px.
                float trim = (float)City.GetTotalIndirect() / (float)City.GetMaxIndirect() * _progress_a.Size_local.X;
                // A new size animation starts only when the target differs by more than 1 px.
                // Otherwise the 0.2 s animation would restart every frame and never finish.
                if (Math.Abs(_trim.Size_local.X - trim) > 1)
                {
                    _trim.SetAnimation(AnimationPresets.Size(new Vector2(trim), 0.2f));
                }
                _info.Label.Text = StrConversions.CleanNumber(City.Vehicles.Count) + " <!cicon_storage>    ";
                _info.Label.Text += StrConversions.CleanNumber(GetCityRoutes()) + " <!cicon_locate>";
                _capacity.Label.Text = StrConversions.OutOf(City.GetTotalIndirect(), City.GetMaxIndirect()) + " <!cicon_passenger>";
            };
            _capacity.Control.OnButtonPress += OpenCapacity;
            _info.Control.OnButtonPress += OpenInfo;
        }
        /// <summary>
        /// Collects each route's Instructions through AddSingle and returns how many entries the
        /// array holds. This is the number shown next to the locate icon.
        /// </summary>
        int GetCityRoutes()
        {
            GrowArray<Route> route_types = new GrowArray<Route>(City.Routes.Count);
            for (int i = 0; i < City.Routes.Count; i++)
            {
                route_types.AddSingle(City.Routes[i].Instructions);
            }
            return route_types.Count;
        }

        /// <summary>
        /// Builds the destination header (title and a cog button for the sort dropdown) and a 300
        /// px vertical scroll around the destinations collection. The scroll position is remembered
        /// per city under "c_&lt;city id&gt;ds". The rows themselves are created by
        /// UpdateDestinations.
        /// </summary>
        void GetDestinations()
        {
            ControlCollection header = new ControlCollection(new ContentRectangle(0, 0, 0, MainData.Size_button));
            header.horizontal_alignment = HorizontalAlignment.Stretch;
            header.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content, MainData.Margin_content, 0);
            AddControl(header, "destinations_header");
            Label label = LabelPresets.GetBold(Localization.GetVehicle("travel_destinations"), Scene.Engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            label.Opacity = 0.75f;
            header.Transfer(label);
            destinations = new ControlCollection(ContentRectangle.Zero);
            destinations.horizontal_alignment = HorizontalAlignment.Stretch;
            destinations_scroll = ContentPreset.GetScrollSettingsNoMargin();
            destinations_scroll.history = "c_" + City.City.City_id.ToString() + "ds";
            IControl scroll = ScrollPreset.GetVertical(new ContentRectangle(0, 0, 0, 300), destinations, destinations_scroll);
            scroll.horizontal_alignment = HorizontalAlignment.Stretch;
            scroll.Margin_local = new FloatSpace(MainData.Margin_content, 0f, MainData.Margin_content, MainData.Margin_content);
            AddControl(scroll, "destinations");
            Button button = ButtonPresets.IconGreen(new ContentRectangle(0f, 0f, MainData.Size_button, MainData.Size_button), MainData.Icon_cogwheel, Scene.Engine).Control;
            button.horizontal_alignment = HorizontalAlignment.Right;
            button.vertical_alignment = VerticalAlignment.Center;
            button.Margin_local = new FloatSpace(MainData.Margin_content, 0f);
            header.Transfer(button);
            button.OnButtonPress += () => ButtonPresets.OpenDropdown(button, () => GetSortOptions(), Scene.Engine);

            UpdateDestinations();
        }
        /// <summary>
        /// The dropdown ids are the enum values. The current-selection lambda reads the shared
        /// static, so the check mark follows changes made in other panels.
        /// </summary>
        DropdownSettings GetSortOptions()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            items.Add(new SimpleDropdownItem((int)DestinationsSort.Order, Localization.GetCity("sort_by_order")));
            items.Add(new SimpleDropdownItem((int)DestinationsSort.Fulfillment, Localization.GetCity("sort_by_fulfillment")));
            return new DropdownSettings(() => (int)destinations_sort, items, OnSortSelect);
        }
        /// <summary>
        /// Only the mode is changed and saved. The list is re-sorted on the next frame, because
        /// UpdateDestinations calls SortDestinations every frame.
        /// </summary>
        void OnSortSelect(SimpleDropdownItem item)
        {
            destinations_sort = (DestinationsSort)item.Id;
            UIHistory.Add("city_ds", item.Id);
        }
        /// <summary>
        /// Opens a lockable tooltip that lists where this city's indirect passengers come from and
        /// where they are going. Each list merges entries per city with AddCity and sorts by count,
        /// highest first.
        /// </summary>
        void OpenCapacity()
        {
            TooltipPreset tooltip = TooltipPreset.Get(Localization.GetCity("indirect_capacity"), Scene.Engine, can_lock: true);
            tooltip.AddDescription(Localization.GetInfo("indirect_capacity"));
            tooltip.AddSeparator();
            tooltip.AddBoldLabel(Localization.GetGeneral("from"));
            GrowArray<ItemCount<CityUser>> sortable_from = new GrowArray<ItemCount<CityUser>>(8);
            for (int i = 0; i < City.Indirect.Count; i++)
            {
                AddCity(sortable_from, City.Indirect[i].Start.User, City.Indirect[i].People);
            }
            sortable_from.Sort((a, b) => a.count > b.count);
            for (int i = 0; i < sortable_from.Count; i++)
            {
                ControlCollection row = tooltip.AddStatsLine(sortable_from[i].Item.GetNameWithIcon(Scene), StrConversions.CleanNumber(sortable_from[i].count), i % 2 == 1).Parent as ControlCollection;
                row.mouse_pass = false;
                CityUser _destination = sortable_from[i].Item;
                PathArrow _arrow = null;
                // Hovering a row creates one arrow from this city to that row's city. It is
                // advanced each frame and destroyed on leave, so at most one arrow per row exists
                // at a time.
                row.OnMouseEnter += () =>
                {
                    if (_arrow == null)
                    {
                        _arrow = new PathArrow(City, _destination, new NewRouteSettings(-1), Scene);
                    }
                };
                row.OnUpdate += () =>
                {
                    _arrow?.Update(Scene.UI.Frame_time, Scene, 1f);
                };
                row.OnMouseLeave += () =>
                {
                    _arrow?.Destroy(Scene, true);
                    _arrow = null;
                };
            }
            tooltip.AddSeparator();
            tooltip.AddBoldLabel(Localization.GetGeneral("to"));
            // The second list uses the same per-city merge, this time keyed by each indirect
            // group's final destination.
            GrowArray<ItemCount<CityUser>> sortable_to = new GrowArray<ItemCount<CityUser>>(8);
            for (int i = 0; i < City.Indirect.Count; i++)
            {
                AddCity(sortable_to, City.Indirect[i].Destination.User, City.Indirect[i].People);
            }
            sortable_to.Sort((a, b) => a.count > b.count);
            for (int i = 0; i < sortable_to.Count; i++)
            {
                ControlCollection row = tooltip.AddStatsLine(sortable_to[i].Item.GetNameWithIcon(Scene), StrConversions.CleanNumber(sortable_to[i].count), i % 2 == 1).Parent as ControlCollection;
                row.mouse_pass = false;
                CityUser _destination = sortable_to[i].Item;
                PathArrow _arrow = null;
                row.OnMouseEnter += () =>
                {
                    if (_arrow == null)
                    {
                        _arrow = new PathArrow(City, _destination, new NewRouteSettings(-1), Scene);
                    }
                };
                row.OnUpdate += () =>
                {
                    _arrow?.Update(Scene.UI.Frame_time, Scene, 1f);
                };
                row.OnMouseLeave += () =>
                {
                    _arrow?.Destroy(Scene, true);
                    _arrow = null;
                };
            }
            tooltip.AddToControlAuto(Main_control);
        }
        /// <summary>
        /// Adds the amount to the city's existing entry, or appends a new entry. Calls for A with
        /// 5, B with 3 and A with 2 give A = 7 and B = 3.
        /// </summary>
        void AddCity(GrowArray<ItemCount<CityUser>> items, CityUser city, int amount)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Item == city)
                {
                    items[i].count += amount;
                    return;
                }
            }
            items.Add(new ItemCount<CityUser>(city, amount));
        }

        /// <summary>
        /// Opens a lockable tooltip listing the vehicles at this city and the routes through it.
        /// AttachLines is called with no direction, so it lists the lines of the given routes.
        /// </summary>
        void OpenInfo()
        {
            TooltipPreset tooltip = TooltipPreset.Get(City.GetNameWithIcon(Scene), Scene.Engine, can_lock: true);
            tooltip.AddBoldLabel(Localization.GetInfrastructure("vehicles"));
            AttachVehicles(tooltip);
            tooltip.AddSeparator();
            tooltip.AddBoldLabel(Localization.GetVehicle("routes"));
            AttachLines(tooltip, City, null, Scene, City.Routes);
            tooltip.AddToControlAuto(Main_control);
        }
        /// <summary>
        /// Runs two passes so the player's vehicles come first, as clickable buttons with a live
        /// action label. The vehicles of other companies follow as plain rows showing the owning
        /// company's name.
        /// </summary>
        void AttachVehicles(TooltipPreset tooltip)
        {
            for (int i = 0; i < City.Vehicles.Count; i++)
            {
                if (City.Vehicles[i].Company == Scene.Session.Player)
                {
                    ControlCollection tooltip_content;
                    Button _button = ButtonPresets.GetBlack(ContentRectangle.Zero, Scene.Engine, out tooltip_content);
                    _button.horizontal_alignment = HorizontalAlignment.Stretch;
                    _button.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
                    tooltip.AddContent(_button);

                    Label _label = LabelPresets.GetBold(City.Vehicles[i].GetName(), Scene.Engine);
                    _label.Margin_local = new FloatSpace(MainData.Margin_content);
                    tooltip_content.Transfer(_label);

                    VehicleBaseUser _vehicle = City.Vehicles[i];
                    Label _state = LabelPresets.GetBold(BaseVehicleUI.GetAction(_vehicle), Scene.Engine);
                    _state.horizontal_alignment = HorizontalAlignment.Right;
                    _state.Margin_local = new FloatSpace(MainData.Margin_content);
                    tooltip_content.Transfer(_state);
                    // The action text is read again every frame, so it follows the vehicle's state
                    // while the tooltip is open.
                    _state.OnUpdate += () =>
                    {
                        _state.Text = BaseVehicleUI.GetAction(_vehicle);
                    };

                    _button.OnButtonPress += () =>
                    {
                        _vehicle.Select(Scene);
                    };
                    // Sizes the button to the two text widths plus three margins, since the button
                    // is created with zero size.
                    _button.Size_local = new Vector2(MainData.Margin_content * 3 + _label.GetSizeText.X + _state.GetSizeText.X, MainData.Size_button);
                    _button.OnMouseStillTime += () =>
                    {
                        TooltipPreset preset = GeneralTooltips.GetVehicle(_vehicle.Entity_base, Scene.Engine);
                        ExplorerVehicleUser.AddVehicleInfo(preset, _vehicle, Scene);
                        preset.AddToControlAuto(_button);
                    };
                }
            }
            for (int i = 0; i < City.Vehicles.Count; i++)
            {
                if (City.Vehicles[i].Company != Scene.Session.Player)
                {
                    ControlCollection _content = new ControlCollection(ContentRectangle.Zero);
                    _content.horizontal_alignment = HorizontalAlignment.Stretch;
                    tooltip.AddContent(_content, null, false);

                    Label _label = LabelPresets.GetBold(City.Vehicles[i].GetName(), Scene.Engine);
                    _label.Margin_local = new FloatSpace(MainData.Margin_content);
                    _content.Transfer(_label);

                    Label _state = LabelPresets.GetBold(Scene.Session.Companies[City.Vehicles[i].Company].GetName(), Scene.Engine);
                    _state.horizontal_alignment = HorizontalAlignment.Right;
                    _state.Margin_local = new FloatSpace(MainData.Margin_content);
                    _content.Transfer(_state);

                    // Plain rows use four margins of padding instead of three.
                    _content.Size_local = new Vector2(MainData.Margin_content * 4 + _label.GetSizeText.X + _state.GetSizeText.X, MainData.Size_button);
                }
            }
        }

        /// <summary>
        /// Sorts the rows and lays them out top to bottom by adding up each row's full height. For
        /// example, two 60 px rows go to y = 0 and y = 60. It also writes the sorted controls back
        /// into destinations.Items, so collection order matches the visible order.
        /// </summary>
        void SortDestinations()
        {
            if (sort_buffer.Count > 1)
            {
                sort_buffer.Sort(Compare);
            }
            float y = 0;
            for (int i = 0; i < sort_buffer.Count; i++)
            {
                Vector2 v = new Vector2(0, y);
                // A row that is still invisible is placed directly at its slot before animating,
                // so new rows fade in where they belong instead of sliding from elsewhere.
                if (sort_buffer[i].control.Opacity <= 0)
                {
                    sort_buffer[i].control.Location_local = v;
                }
                Animation animation = AnimationPresets.Location(v, 0.1f);
                if (sort_buffer[i].control.Opacity < 1)
                {
                    animation.Add(AnimationPresets.Opacity(1f, 0.1f));
                }
                sort_buffer[i].control.SetAnimation(animation);
                y += sort_buffer[i].control.Size_local_total.Y;
                destinations.Items[i] = sort_buffer[i].control;
            }
        }
        /// <summary>
        /// Ordering predicate for the destination rows. In Order mode, or on equal fulfillment, the
        /// lower original index comes first. Otherwise the higher fulfillment comes first.
        /// </summary>
        bool Compare(DestinationLink a, DestinationLink b)
        {
            if (destinations_sort == DestinationsSort.Order || a.fullfilment == b.fullfilment)
            {
                return a.destination < b.destination;
            }
            else
            {
                return a.fullfilment > b.fullfilment;
            }
        }
        /// <summary>
        /// Checks order as well as membership: the same cities in a different order count as
        /// different.
        /// </summary>
        bool DestinationsSame()
        {
            if (destinations_saved.Count != City.Destinations.Items.Count)
            {
                return false;
            }
            for (int i = 0; i < City.Destinations.Items.Count; i++)
            {
                if (destinations_saved[i] != City.Destinations.Items[i].Destination.User)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Keeps the destination rows in line with City.Destinations.Items. When nothing changed it
        /// only refreshes fulfillment and re-sorts. Otherwise it regenerates the arrows and handles
        /// exactly one of three cases: the list grew, the list shrank, or the list has the same
        /// length but some entries changed.
        /// </summary>
        void UpdateDestinations()
        {
            if (DestinationsSame())
            {
                // Fast path. Each buffer entry keeps its original index, so its fulfillment is
                // read from that index even after sorting has moved the entry.
                for (int i = 0; i < sort_buffer.Count; i++)
                {
                    sort_buffer.Items[i].fullfilment = (float)City.Destinations.Items[sort_buffer.Items[i].destination].Percent;
                }
                SortDestinations();
                return;
            }
            //otherwise delete or create menu items
            GenerateArrows();
            // New rows are added below the current content, so y starts at the present content
            // height.
            float y = destinations.Size_local.Y;
            if (destinations_saved.Count < City.Destinations.Items.Count)
            {
                // Creates rows only for indices past the existing row controls. Rows at or after
                // the city's Last_destination index get the highlight animation.
                for (int i = destinations.Count; i < City.Destinations.Items.Count; i++)
                {
                    destinations_saved.Add(City.Destinations.Items[i].Destination.User);
                    AddDestinationItem(City.Destinations.Items[i], ref y, City.Last_destination <= i);
                }
            }
            else if (destinations_saved.Count > City.Destinations.Items.Count)
            {
                // Only the last row is removed per call. A larger shrink is completed over several
                // frames, and once the counts match, the replacement branch deals with any
                // remaining mismatch.
                IControl last = destinations[destinations.Count - 1]; y -= last.Size_local_total.Y;
                last.CloseWithAnimation();
                destinations.Remove(last);
                destinations_saved.RemoveAt(destinations_saved.Count - 1);
            }
            else
            {
                // Same length but different cities: each mismatched row is closed and a new
                // highlighted row is created, while y is rebuilt from zero as the running layout
                // position.
                y = 0;
                for (int i = 0; i < City.Destinations.Items.Count; i++)
                {
                    if (destinations_saved[i] != City.Destinations.Items[i].Destination.User)
                    {
                        destinations[i].CloseWithAnimation();
                        destinations_saved[i] = City.Destinations.Items[i].Destination.User;
                        AddDestinationItem(City.Destinations.Items[i], ref y, true);
                    }
                    y += destinations[i].Size_local_total.Y;
                }
            }
            destinations.Size_local = new Vector2(0, y);
            // Marks the scroll, two parents up, as needing a new measure, because the content
            // height just changed.
            destinations.Parent.Parent.dirty_size = true;
            // A fresh buffer pairs each index with the row control at that position before
            // sorting.
            sort_buffer = new GrowArray<DestinationLink>(City.Destinations.Items.Count);
            for (int i = 0; i < City.Destinations.Items.Count; i++)
            {
                sort_buffer.Add(new DestinationLink(i, (float)City.Destinations.Items[i].Percent, destinations[i]));
            }
            SortDestinations();
            // While the city timer is running, the scroll focuses on the first destination flagged
            // Full_discover. If the list is not attached to a UI yet, the focus waits for the
            // first size change, and that handler clears itself so it runs only once.
            if (City.Timer > 0)
            {
                GrowArray<int> _problems = new GrowArray<int>(8);
                for (int i = 0; i < City.Destinations.Items.Count; i++)
                {
                    if (City.Destinations.Items[i].Full_discover)
                    {
                        _problems.Add(i);
                    }
                }
                if (_problems.Count > 0)
                {
                    if (destinations.Ui == null)
                    {
                        destinations.OnSizeChange += () =>
                        {
                            destinations.OnSizeChange.Clear();
                            destinations_scroll.focus(destinations.Items[_problems[0]]);
                        };
                    }
                    else
                    {
                        // When attached, the size is updated first so that the focused row has its
                        // final position.
                        destinations.Parent.Parent.UpdateSize();
                        destinations_scroll.focus(destinations.Items[_problems[0]]);
                    }
                }
            }
            else if (City.Highlight)
            {
                if (destinations.Ui == null)
                {
                    destinations.OnSizeChange += () =>
                    {
                        destinations.OnSizeChange.Clear();
                        destinations_scroll.focus(destinations.Items[destinations.Count - 1]);
                    };
                }
                else
                {
                    destinations.Parent.Parent.UpdateSize();
                    destinations_scroll.focus(destinations.Items[destinations.Count - 1]);
                }
                City.DisableHighlight();
            }
        }

        /// <summary>
        /// Creates one two-row destination button at height y and advances y by its full height.
        /// The first press makes the map track the destination, and a second press while it is
        /// tracked selects it. Inside is a 2×2 grid: the name and demand price in the top left, the
        /// passenger icon and count spanning the right column, and a fulfillment bar in the bottom
        /// left.
        /// </summary>
        void AddDestinationItem(CityDestination destination, ref float y, bool new_animation)
        {
            ControlCollection content;
            Button button = ButtonPresets.GetBlack(new ContentRectangle(0f, y, 0, MainData.Size_button * 2), Scene.Engine, out content);
            button.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Margin_local = new FloatSpace(MainData.Margin_content_items, MainData.Margin_content / 2);
            button.use_multi_texture = true;
            destinations.Transfer(button);
            y += button.Size_local_total.Y;
            button.OnButtonPress += () =>
            {
                if (Scene.tracking == destination.Destination.User)
                {
                    destination.Destination.User.Select(Scene, true);
                }
                else
                {
                    Scene.tracking = destination.Destination.User;
                }
            };
            button.OnMouseStillTime += () =>
            {
                GetDestinationTooltip(button, destination);
            };
            // Starts invisible. SortDestinations places the row and fades it in.
            button.Opacity = 0f;
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 2, SizeType.Weight);
            grid.horizontal_alignment = HorizontalAlignment.Stretch;
            grid.Margin_local = new FloatSpace(0, MainData.Margin_content_items);
            grid.SetColumn(1, SizeType.Pixels, MainData.Size_button * 2);
            content.Transfer(grid);
            string destination_name = destination.Destination.User.GetNameWithIcon(Scene);
            Label _label = LabelPresets.GetBold(destination_name, Scene.Engine);
            _label.Margin_local = new FloatSpace(MainData.Margin_content);
            grid.Transfer(_label, 0, 0, 1, 1);
            Image traffic = new Image(MainData.Icon_passenger.Upscale);
            traffic.horizontal_alignment = HorizontalAlignment.Center;
            traffic.vertical_alignment = VerticalAlignment.Center;
            traffic.Opacity = 0.25f;
            grid.Transfer(traffic, 1, 0, 1, 2);
            Label _traffic = LabelPresets.GetBold("", Scene.Engine, LabelPresets.Color_stats);
            _traffic.horizontal_alignment = HorizontalAlignment.Center;
            grid.Transfer(_traffic, 1, 0, 1, 2);
            Label _demand = LabelPresets.GetBold("", Scene.Engine, LabelPresets.Color_positive);
            _demand.horizontal_alignment = HorizontalAlignment.Right;
            _demand.Margin_local = new FloatSpace(MainData.Margin_content);
            grid.Transfer(_demand, 0, 0, 1, 1);
            _traffic.OnUpdate += () =>
            {
                // In Discover mode, a destination flagged Full_discover has its name and passenger
                // count drawn in the negative color.
                if (Scene.Settings.Game_mode == GameMode.Discover && destination.Full_discover)
                {
                    _label.Color = _traffic.Color = LabelPresets.Color_negative;
                }
                else
                {
                    _label.Color = _traffic.Color = LabelPresets.Color_main;
                }
                _traffic.Text = StrConversions.CleanNumber(destination.People);
                // Demand_price is kept in hundredths, so a value of 125 is shown as 1.25.
                _demand.Text = "<!cicon_demand> " + StrConversions.CleanNumber((decimal)destination.Demand_price / 100.0m, 2);
                // Below 100 the color moves from negative toward positive along a cubic curve, so
                // prices near the minimum stay strongly negative. For example, with a minimum of
                // 50, a price of 75 gives p = 0.5 and a blend of 0.125. At 100 and above it blends
                // linearly toward the link color as the price nears the maximum.
                if (destination.Demand_price < 100)
                {
                    float p = (float)(destination.Demand_price - MainData.Defaults.Demand_price_min) / (100 - MainData.Defaults.Demand_price_min);
                    _demand.Color = ColorUtility.Lerp(LabelPresets.Color_negative, LabelPresets.Color_positive, p * p * p);
                }
                else
                {
                    float p = (float)(destination.Demand_price - 100) / (MainData.Defaults.Demand_price_max - 100);
                    _demand.Color = ColorUtility.Lerp(LabelPresets.Color_positive, LabelPresets.Color_link, p);
                }
            };

            // A fulfillment bar built the same way as the level bar in GetLevel. It tracks
            // destination.Percent, with the marker at destination.Last.
            ControlCollection v_level = new ControlCollection(new ContentRectangle(0f, 0f, 0f, MainData.Size_button));
            v_level.horizontal_alignment = HorizontalAlignment.Stretch;
            v_level.Mouse_visible = false;
            grid.Transfer(v_level, 0, 1, 1, 1);

            Panel _fill = new Panel(ContentRectangle.Stretched, MainData.Panel_fill_box_back);
            _fill.use_multi_texture = true;
            _fill.Mouse_visible = false;
            v_level.Transfer(_fill);
            Label lvl = LabelPresets.GetDefault(Localization.GetCity("fulfillment"), Scene.Engine);
            lvl.Margin_local = new FloatSpace(MainData.Margin_content);
            lvl.Color *= 0.5f;
            v_level.Transfer(lvl);
            Image _last = new Image(new ContentRectangle(0f, 0f, 4f, 0f), MainData.Panel_empty);
            _last.vertical_alignment = VerticalAlignment.Stretch;
            _last.Color = Color.Black * 0.5f;
            v_level.Transfer(_last);
            Label _count_a = LabelPresets.GetBold("", Scene.Engine);
            _count_a.horizontal_alignment = HorizontalAlignment.Right;
            _count_a.Margin_local = new FloatSpace(MainData.Margin_content);
            v_level.Transfer(_count_a);
            _fill = new Panel(ContentRectangle.Zero, MainData.Panel_fill_box);
            _fill.vertical_alignment = VerticalAlignment.Stretch;
            _fill.use_multi_texture = true;
            _fill.Opacity = 0f;
            _fill.Mouse_visible = false;
            v_level.Transfer(_fill);
            ControlContainer _fill_container = new ControlContainer(ContentRectangle.Stretched);
            _fill_container.Use_scissors = true;
            _fill_container.mouse_pass = false;
            _fill.TransferContent(_fill_container);
            ControlCollection _fill_content = new ControlCollection(ContentRectangle.Stretched);
            _fill_container.TransferContent(_fill_content);
            lvl = LabelPresets.GetDefault(Localization.GetCity("fulfillment"), Scene.Engine, LabelPresets.Color_secondary);
            lvl.Margin_local = new FloatSpace(MainData.Margin_content);
            lvl.Color *= 0.75f;
            _fill_content.Transfer(lvl);
            Label _count_b = LabelPresets.GetBold("", Scene.Engine, LabelPresets.Color_secondary);
            _traffic.Margin_local = new FloatSpace(MainData.Margin_content);
            _fill_content.Transfer(_count_b);
            float _p = (float)destination.Percent;
            v_level.OnUpdate += () =>
            {
                // The marker sits at last month's fulfillment. Its opacity is kept between 0.5 and
                // 1, and its color blends from negative to positive with that value, except within
                // 10 px of the left edge, where it stays negative.
                float _location_x = v_level.Size_local.X * (float)destination.Last - _last.Size_local.X / 2;
                _last.Location_local = new Vector2(Math.Clamp(_location_x, 0, v_level.Size_local.X - _last.Size_local.X), 0);
                if (_location_x > 10)
                {
                    _last.Opacity = Math.Clamp((v_level.Size_local.X - _location_x) / 10, 0.5f, 1f);
                    _last.Color = Color.Lerp(LabelPresets.Color_negative * 0.5f, LabelPresets.Color_positive * 0.5f, (float)destination.Last);
                }
                else
                {
                    _last.Opacity = Math.Clamp(_location_x / 10, 0.5f, 1f);
                    _last.Color = LabelPresets.Color_negative * 0.5f;
                }
                // The same 25%-per-frame smoothing as the level bar, seeded with the current
                // Percent.
                _p = _p * 0.75f + (float)destination.Percent * 0.25f;
                _fill.Size_local = new Vector2(v_level.Size_local.X * _p, 0);
                _count_a.Text = StrConversions.Percent((float)destination.Percent);
                _count_b.Text = _count_a.Text;
                _count_b.Location_local = new Vector2(v_level.Size_local.X - MainData.Margin_content - _count_b.Size_local_total.X, 0);
                // A non-zero tourism value is appended to the name in the positive color as a
                // percent change. For example, 15 is shown as +15%.
                if (destination.Tourism != 0)
                {
                    _label.Text = destination_name + " <!#" + ColorUtility.GetHex(LabelPresets.Color_positive) + ">" + StrConversions.PercentChange(destination.Tourism / 100f);
                }
                else
                {
                    _label.Text = destination_name;
                }
                if (_p < 0.01f)
                {
                    _fill.Opacity = 0f;
                }
                else if (_p < 0.04f)
                {
                    _fill.Opacity = (_p - 0.01f) / 0.03f;
                }
                else
                {
                    _fill.Opacity = 1f;
                }
            };

            // The outline spans both grid rows, framing the whole row content.
            Image _outline = new Image(ContentRectangle.Stretched, MainData.Panel_destination_outline);
            grid.Transfer(_outline, 0, 0, 1, 2);
            // A red flash for a Discover problem takes precedence over the green flash for a new
            // row.
            if (City.Timer > 0 && destination.Full_discover)
            {
                AddNewAnimation(content, LabelPresets.Color_negative);
            }
            else if (new_animation)
            {
                AddNewAnimation(content);
            }
        }
        /// <summary>
        /// Plays a one-off attention effect over a row. A solid fill in the given color, or the
        /// positive color by default, starts fully opaque and is closed with an opacity fade. A
        /// highlight layer then blinks through alternating 0 and 1 keyframes of 0.8 s each, holds
        /// at 1, and fades to 0, after which it closes.
        /// </summary>
        public static void AddNewAnimation(ControlCollection content, Color? color = null)
        {
            Image _background = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
            _background.Color = color ?? LabelPresets.Color_positive;
            _background.Opacity = 1;
            content.Transfer(_background);
            _background.SetCloseAnimation(AnimationPresets.Opacity(1, 0.4f, Keyframe.EaseOutCubic));
            _background.SetCloseAnimation(AnimationPresets.Opacity(0, 1.6f, Keyframe.EaseOutCubic));
            _background.CloseWithAnimation();

            Image _highlight = new Image(ContentRectangle.Stretched, MainData.Panel_highlight);
            _highlight.Color = color ?? LabelPresets.Color_positive;
            _highlight.Opacity = 0;
            content.Transfer(_highlight);
            Animation animation = AnimationPresets.Opacity(1, 0.8f, Keyframe.EaseOutCubic);
            animation.Keyframes[0].AddKeyframe(new Keyframe(0f, Keyframe.EaseOutCubic), 0.8f);
            animation.Keyframes[0].AddKeyframe(new Keyframe(1f, Keyframe.EaseOutCubic), 0.8f);
            animation.Keyframes[0].AddKeyframe(new Keyframe(0f, Keyframe.EaseOutCubic), 0.8f);
            animation.Keyframes[0].AddKeyframe(new Keyframe(1f, Keyframe.EaseOutCubic), 0.8f);
            animation.Keyframes[0].AddKeyframe(new Keyframe(0f, Keyframe.EaseOutCubic), 0.8f);
            animation.Keyframes[0].AddKeyframe(new Keyframe(1f, Keyframe.EaseOutCubic), 0.8f);
            animation.Keyframes[0].AddKeyframe(new Keyframe(0f, Keyframe.EaseOutCubic), 0.8f);
            animation.Keyframes[0].AddKeyframe(new Keyframe(1f, Keyframe.EaseOutCubic), 0.8f);
            animation.Keyframes[0].AddKeyframe(new Keyframe(1f, Keyframe.EaseOutCubic), 0.8f);
            animation.Keyframes[0].AddKeyframe(new Keyframe(0f, Keyframe.EaseOutCubic), 0.8f);
            _highlight.SetCloseAnimation(animation);
            _highlight.CloseWithAnimation();
        }

        /// <summary>
        /// Appends the text produced by PlanSearchForAVehicle for a trip from this city to the
        /// destination with the named vehicle, using the player's company.
        /// </summary>
        void AddDebugInfo(TooltipPreset tooltip, CityDestination destination, string vehicle)
        {
            tooltip.AddDescription(PlanSearchForAVehicle.OutputTestReults(City, destination.Destination.User, vehicle, Scene.Session.GetPlayer(), Scene));
        }
        /// <summary>
        /// Builds the lockable destination tooltip with these sections: a warning when passengers
        /// reach the destination only indirectly, general info, level and demand price, passengers
        /// per month, tourism events, live fulfillment, distance, the lines serving the trip, and
        /// map arrows tied to the tooltip's lifetime.
        /// </summary>
        void GetDestinationTooltip(IControl parent, CityDestination destination)
        {
            TooltipPreset tooltip = TooltipPreset.Get(Localization.GetVehicle("destination"), Scene.Engine, can_lock: true);
            string route = City.GetNameWithIcon(Scene) + " <!cicon_right> " + destination.Destination.User.GetNameWithIcon(Scene);
            tooltip.AddBoldLabel(route);
            tooltip.AddSeparator();

            //extra info about being on the path but not direct
            if (City.DestinationIndirrectProblem(destination, out int total_count))
            {
                tooltip.AddDescription(Localization.GetTasks("indirect_info")).Color = LabelPresets.Color_negative;
                tooltip.AddStatsLine(Localization.GetCity("connecting"), "<!cicon_passenger> " + StrConversions.CleanNumber(total_count));
                tooltip.AddSeparator();
            }

            tooltip.AddDescription(Localization.GetInfo("destination"));
            tooltip.AddSpace();
            // The description's {percent} placeholder is filled with the configured destination
            // change rate.
            tooltip.AddDescription(Localization.GetInfo("destination_last").Replace("{percent}", StrConversions.Percent((float)MainData.Defaults.City_destination_change)));
            tooltip.AddSeparator();
            tooltip.AddStatsLine(Localization.GetCity("level"), "<!cicon_star> " + StrConversions.OutOf(destination.Level, MainData.Defaults.Max_level_destination));
            tooltip.AddStatsLine("<!cl:demand:" + Localization.GetCity("demand_price") + ">", "<!cicon_demand> " + StrConversions.CleanNumber((decimal)destination.Demand_price / 100, 2));
            // Passengers per month is the configured minimum per month times the destination
            // level. For example, a minimum of 10 at level 3 gives 30.
            tooltip.AddStatsLine(Localization.GetCity("passengers_per_month"), "<!cicon_passenger> " + StrConversions.CleanNumber(MainData.Defaults.GetMinPassengersPerMonth() * destination.Level));
            tooltip.AddStatsLine(Localization.GetGeneral("max"), "<!cicon_passenger> " + StrConversions.CleanNumber(MainData.Defaults.GetMaxPassengersPerMonth()), true, 1);
            if (destination.Tourism != 0)
            {
                tooltip.AddSeparator();
                tooltip.AddStatsLine("<!cl:tourism:" + Localization.GetCity("tourism") + ">", StrConversions.PercentChange(destination.Tourism / 100f));
                AppendTourismEvents(tooltip, City.City, Scene);
            }

            tooltip.AddSeparator();
            tooltip.AddStatsLine(Localization.GetCity("fulfillment"), () => StrConversions.Percent((float)destination.Percent));
            tooltip.AddStatsLine(Localization.GetVehicle("last_month"), () => StrConversions.Percent((float)destination.Last), true, 1);

            tooltip.AddSeparator();
            tooltip.AddStatsLine(Localization.GetGeneral("distance"), () => StrConversions.GetDistance(GameScene.GetDistance(City, destination.Destination.User)));

            AttachLines(tooltip, City, destination.Destination.User, Scene);

            SetUpArrows(destination.Destination.User, tooltip.Main_control);

            tooltip.AddToControlAuto(parent);
        }
        /// <summary>
        /// Collects the lines relevant to a trip and appends one button per line. With a direction
        /// that is directly connected, it takes the lines whose routes include that city, the
        /// player's lines first. With a direction that is not connected, it looks for lines serving
        /// the first stop of a searched path, or the next stop of indirect passengers. With no
        /// direction, it takes the lines of the given routes, the player's lines first. A colored
        /// status label comes before the buttons.
        /// </summary>
        public void AttachLines(TooltipPreset tooltip, CityUser from, CityUser direction, GameScene scene, GrowArray<RouteInstance> lines = null)
        {
            ushort player = scene.Session.Player;

            GrowArray<Line> buffer = new GrowArray<Line>(8);
            if (direction != null)
            {
                if (from.Connections_hash.Contains(direction.City))
                {
                    for (int i = 0; i < from.Routes.Count; i++)
                    {
                        if (from.Routes[i].Vehicle.Company == player)
                        {
                            if (from.Routes[i].Instructions.Contains(direction))
                            {
                                Line line = scene.Session.Companies[from.Routes[i].Vehicle.Company].Line_manager.GetLine(from.Routes[i].Vehicle);
                                if (line != null)
                                {
                                    buffer.AddSingle(line);
                                }
                            }
                        }
                    }
                    // The label only reflects whether the player has a direct line. Lines of other
                    // companies are gathered in the next loop.
                    if (buffer.Count > 0)
                    {
                        tooltip.AddBoldLabel(Localization.GetCity("direct_exists"), null, color: LabelPresets.Color_positive);
                    }
                    else
                    {
                        tooltip.AddBoldLabel(Localization.GetCity("direct_exists_other"), null, color: LabelPresets.Color_negative);
                    }
                    for (int i = 0; i < from.Routes.Count; i++)
                    {
                        if (from.Routes[i].Instructions.Contains(direction))
                        {
                            Line line = scene.Session.Companies[from.Routes[i].Vehicle.Company].Line_manager.GetLine(from.Routes[i].Vehicle);
                            if (line != null)
                            {
                                buffer.AddSingle(line);
                            }
                        }
                    }
                }
                else
                {
                    // Tracks whether any collected line belongs to the player, which picks the
                    // wording and color of the indirect label.
                    bool has_own = false;

                    // The search data gets its start node added by hand, with the distance cost to
                    // the destination as the estimate, before PathSearch.Get runs.
                    PathSearchData data = PathSearch.GetData(City.City, direction.City, Scene);
                    data.Open.Add(new PathSearchNode(City.City, 0, 0, PathSearchNode.GetDistanceCost(City.City, direction.City), 0, 0));
                    CityPath route = PathSearch.Get(from.City, direction.City, data, int.MaxValue, Scene, 1);
                    if (route.Path != null)
                    {
                        for (int i = 0; i < from.Routes.Count; i++)
                        {
                            // Path[1] is the first stop after the start, so this collects lines
                            // that carry passengers on the first leg of the found path.
                            if (from.Routes[i].Instructions.Contains(route.Path[1].User))
                            {
                                Line line = scene.Session.Companies[from.Routes[i].Vehicle.Company].Line_manager.GetLine(from.Routes[i].Vehicle);
                                if (line != null)
                                {
                                    buffer.AddSingle(line);
                                    if (from.Routes[i].Vehicle.Company == player)
                                    {
                                        has_own = true;
                                    }
                                }
                            }
                        }
                    }
                    // Also counts lines going to the next stop of indirect passengers already
                    // bound for this destination.
                    for (int i = 0; i < from.Indirect.Count; i++)
                    {
                        if (from.Indirect[i].Destination == direction.City)
                        {
                            for (int j = 0; j < from.Routes.Count; j++)
                            {
                                if (from.Routes[j].Instructions.Contains(from.Indirect[i].Next.User))
                                {
                                    Line line = scene.Session.Companies[from.Routes[j].Vehicle.Company].Line_manager.GetLine(from.Routes[j].Vehicle);
                                    if (line != null)
                                    {
                                        buffer.AddSingle(line);
                                        if (from.Routes[j].Vehicle.Company == player)
                                        {
                                            has_own = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (buffer.Count > 0)
                    {
                        tooltip.AddBoldLabel(Localization.GetCity(has_own ? "indirect_exists" : "indirect_exists_other"), null, color: has_own ? LabelPresets.Color_positive : LabelPresets.Color_negative);
                    }
                    else
                    {
                        // If nothing was found, the search is repeated with 0 as the last
                        // argument. Lines found this way mean a path exists but is reported as
                        // overcrowded.
                        data = PathSearch.GetData(City.City, direction.City, Scene);
                        data.Open.Add(new PathSearchNode(City.City, 0, 0, PathSearchNode.GetDistanceCost(City.City, direction.City), 0, 0));
                        route = PathSearch.Get(from.City, direction.City, data, int.MaxValue, Scene, 0);
                        if (route.Path != null)
                        {
                            for (int i = 0; i < from.Routes.Count; i++)
                            {
                                if (from.Routes[i].Instructions.Contains(route.Path[1].User))
                                {
                                    Line line = scene.Session.Companies[from.Routes[i].Vehicle.Company].Line_manager.GetLine(from.Routes[i].Vehicle);
                                    if (line != null)
                                    {
                                        buffer.AddSingle(line);
                                    }
                                }
                            }
                        }

                        if (buffer.Count > 0)
                        {
                            tooltip.AddBoldLabel(Localization.GetCity("overcrowded_exsists"), null, color: LabelPresets.Color_negative);
                            // Scans the intermediate stops only, from index 1 to Length − 2, for
                            // the one with the highest Accepts_indirect value. On a 5-stop path it
                            // checks indices 1, 2 and 3. A button then lets the user track or
                            // select that stop.
                            int most = 1;
                            for (int i = 2; i < route.Path.Length - 1; i++)
                            {
                                if (route.Path[i].User.Accepts_indirect > route.Path[most].User.Accepts_indirect)
                                {
                                    most = i;
                                }
                            }
                            ButtonItem button = ButtonPresets.TextBlack(ContentRectangle.Zero, route.Path[most].User.GetNameWithIcon(scene), scene.Engine);
                            button.Control.horizontal_alignment = HorizontalAlignment.Center;
                            button.Control.Size_local = new Vector2(button.Label.Size_local.X + MainData.Size_button, MainData.Size_button);
                            tooltip.AddContent(button.Control, null, can_lock: false);
                            button.Control.OnButtonPress += () =>
                            {
                                if (scene.tracking == route.Path[most].User)
                                {
                                    route.Path[most].User.Select(scene, true);
                                }
                                else
                                {
                                    scene.tracking = route.Path[most].User;
                                }
                            };
                        }
                        else
                        {
                            tooltip.AddBoldLabel(Localization.GetCity("no_valid_path"), null, color: LabelPresets.Color_negative);
                        }
                    }
                }
            }
            else if (lines != null)
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    Line line = scene.Session.Companies[player].Line_manager.GetLine(lines[i].Vehicle);
                    if (line != null)
                    {
                        buffer.AddSingle(line);
                    }
                }
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].Vehicle.Company != player)
                    {
                        Line line = scene.Session.Companies[lines[i].Vehicle.Company].Line_manager.GetLine(lines[i].Vehicle);
                        if (line != null)
                        {
                            buffer.AddSingle(line);
                        }
                    }
                }
            }
            // Nothing else is added when no line was collected. The status label above still
            // explains why.
            if (buffer.Count == 0)
            {
                return;
            }
            for (int i = 0; i < buffer.Count; i++)
            {
                ControlCollection tooltip_content;
                Button _button = ButtonPresets.GetBlack(ContentRectangle.Zero, scene.Engine, out tooltip_content);
                _button.horizontal_alignment = HorizontalAlignment.Stretch;
                _button.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
                tooltip.AddContent(_button);

                // The label starts with a company color tag for the line's first route. Lines not
                // owned by the player are drawn in the negative color.
                Label _label = LabelPresets.GetBold("<!cc_" + buffer[i].Routes[0].Vehicle.Company + "> " + buffer[i].GetName(true), scene.Engine);
                _label.Margin_local = new FloatSpace(MainData.Margin_content);
                tooltip_content.Transfer(_label);
                if (buffer[i].Routes[0].Vehicle.Company != Scene.Session.Player)
                {
                    _label.Color = LabelPresets.Color_negative;
                }

                // The long placeholder gives the balance label a width before its first update, so
                // the button size computed below leaves room for the real text.
                Label _balance = LabelPresets.GetBold("00000000000", scene.Engine);
                _balance.horizontal_alignment = HorizontalAlignment.Right;
                _balance.Margin_local = new FloatSpace(MainData.Margin_content);
                tooltip_content.Transfer(_balance);

                Line _line = buffer[i];
                SetUpLineVisualization(_line, _button, scene);
                // The balance is read again each frame. Zero and positive values are drawn in the
                // positive color, and negative values in the negative color.
                _balance.OnUpdate += () =>
                {
                    long value = _line.GetBalance();
                    _balance.Text = StrConversions.GetBalanceWithPlus(value, scene.currency, false);
                    if (value >= 0)
                    {
                        _balance.Color = LabelPresets.Color_positive;
                    }
                    else
                    {
                        _balance.Color = LabelPresets.Color_negative;
                    }
                };
                // Opens a route panel for the line, using the line's owning company, unless the
                // line is already selected.
                _button.OnButtonPress += () =>
                {
                    if (_line != null && !scene.Selection.IsSelected(_line))
                    {
                        scene.Selection.AddUI(new RouteUI(_line, scene.Session.Companies[_line.Routes[0].Vehicle.Company], scene));
                    }
                };
                _button.OnMouseStillTime += () =>
                {
                    GetLineBalance(_button, _line, scene);
                };
                _button.Size_local = new Vector2(MainData.Margin_content * 3 + _label.GetSizeText.X + _balance.GetSizeText.X, MainData.Size_button);
            }
        }
        /// <summary>
        /// Shows a lockable balance chart for a line. Nothing is shown when the parent is detached
        /// or the line has no vehicles. The chart plots 12 steps, each taken from GetBalanceOffset,
        /// and hovering a point fills the tooltip through UpdateGraphTooltip.
        /// </summary>
        public static void GetLineBalance(IControl parent, Line line, GameScene scene)
        {
            if (parent.Ui == null || line.Vehicles == 0)
            {
                return;
            }
            TooltipPreset tooltip = TooltipPreset.Get(line.GetName(true), scene.Engine, can_lock: true);
            tooltip.AddBoldLabel(Localization.GetGeneral("balance"));
            Company company = scene.Session.Companies[line.Routes[0].Vehicle.Company];
            IControl tooltip_graph = ChartLine.GetSingle(new GraphSettings(t => GetValue(t, line), 12, -1, -1, 2, 2f) { update_tooltip = (t, s, id) => UpdateGraphTooltip(t, s, id, line, scene) }, true, company.GetGridColor());
            tooltip_graph.vertical_alignment = VerticalAlignment.Top;
            tooltip_graph.Margin_local = new FloatSpace(MainData.Margin_content);
            tooltip_graph.Size_local = new Vector2(300, 100);
            tooltip.AddContent(tooltip_graph, null, false);
            tooltip.AddToControlAuto(parent);
        }
        /// <summary>
        /// The point id is used as a month offset, so the header shows that month's balance and the
        /// lines show its date, efficiency and passenger throughput. Efficiency is stored as a
        /// whole percent and divided by 100 for display.
        /// </summary>
        public static void UpdateGraphTooltip(TooltipPreset tooltip, GraphSettings settings, int id, Line line, GameScene scene)
        {
            DateOffset _date = new DateOffset(scene.Session);
            _date.month_offset = id;
            tooltip.Header.Text = StrConversions.GetBalance(settings.get(id), scene.currency, false);
            tooltip.AddStatsLine(Localization.GetGeneral("time_date"), _date.ToString(), false, 0, "date");
            tooltip.AddSeparator("sep");
            tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), () => StrConversions.Percent(line.GetEfficiency(_date) / 100f), false, 0, "eff");
            tooltip.AddStatsLine(Localization.GetGeneral("passengers"), () => StrConversions.CleanNumber(line.GetThroughput(_date)), false, 0, "pax");
        }
        static long GetValue(int step, Line line)
        {
            return line.GetBalanceOffset(step);
        }
        /// <summary>
        /// Draws the whole line on the map while the button is hovered. Arrows are created on the
        /// first mouse enter, advanced each frame, and destroyed on mouse leave or close. The
        /// captured _paths array is the only state, and null means nothing is drawn.
        /// </summary>
        static void SetUpLineVisualization(Line line, Button button, GameScene scene)
        {
            PathArrow[] _paths = null;
            button.OnUpdate += () =>
            {
                if (_paths != null && button.Ui != null)
                {
                    for (int i = 0; i < _paths.Length; i++)
                    {
                        _paths[i].Update(button.Ui.Frame_time, scene, 1f);
                    }
                }
            };
            button.OnMouseEnter += () =>
            {
                if (_paths != null)
                {
                    return;
                }
                CityUser[] cities = line.Instructions.Cities;
                // A cyclic line needs one arrow per city, including the one from the last city
                // back to the first. Otherwise it needs (n − 1) arrows forward and (n − 1) back.
                // One arrow per vehicle is added to either count. A 4-city line that is not
                // cyclic, with 2 vehicles, needs 3 × 2 + 2 = 8 arrows.
                int count = line.Instructions.Cyclic ? cities.Length : (cities.Length - 1) * 2;
                count += line.Vehicles;
                int index = 0;
                _paths = new PathArrow[count];
                if (line.Instructions.Cyclic)
                {
                    for (int i = 0; i < cities.Length; i++)
                    {
                        NewRouteSettings settings = new NewRouteSettings(-1);
                        // The modulo closes the loop, so for i = n − 1 the arrow goes from the
                        // last city back to cities[0].
                        _paths[index] = new PathArrow(cities[i], cities[(i + 1) % cities.Length], settings, scene);
                        _paths[index].color = LabelPresets.Color_main; _paths[index++].strength = 2;
                    }
                }
                else
                {
                    for (int i = 0; i < cities.Length - 1; i++)
                    {
                        NewRouteSettings settings = new NewRouteSettings(-1);
                        _paths[index] = new PathArrow(cities[i], cities[(i + 1)], settings, scene);
                        _paths[index].color = LabelPresets.Color_main; _paths[index++].strength = 2;
                    }
                    for (int i = 0; i < cities.Length - 1; i++)
                    {
                        NewRouteSettings settings = new NewRouteSettings(-1);
                        // The return leg walks from the last city back to the first. These arrows
                        // keep the default strength, so the outbound ones set to 2 stand out.
                        int oposite = cities.Length - 1 - i;
                        _paths[index] = new PathArrow(cities[oposite], cities[oposite - 1], settings, scene);
                        _paths[index++].color = LabelPresets.Color_main;
                    }
                }
                // Vehicle arrows fill the last slots, taking one route per vehicle from
                // line.Routes.
                for (int i = 0; i < line.Vehicles; i++)
                {
                    _paths[index] = new PathArrow(line.Routes[i].Vehicle, scene);
                    _paths[index++].strength = 2;
                }
            };
            button.OnMouseLeave += () =>
            {
                if (_paths != null)
                {
                    for (int i = 0; i < _paths.Length; i++)
                    {
                        _paths[i].Destroy(scene, true);
                    }
                }
                _paths = null;
            };
            button.OnClose += () =>
            {
                if (_paths != null)
                {
                    for (int i = 0; i < _paths.Length; i++)
                    {
                        _paths[i].Destroy(scene, true);
                    }
                }
                _paths = null;
            };
        }

        /// <summary>
        /// Appends one line per tourism event in the city's country that applies now. The event's
        /// month must match the current month. A year of 0 matches any year, and an empty City
        /// field matches every city in the country. Nothing is added in Discover mode.
        /// </summary>
        public static void AppendTourismEvents(TooltipPreset tooltip, City city, GameScene scene)
        {
            if (scene.Settings.Game_mode == GameMode.Discover)
            {
                return;
            }
            Country country = scene.Countries[city.Country_id];
            for (int i = 0; i < country.Events.Length; i++)
            {
                if (country.Events[i].Month == scene.Session.Month
                && (country.Events[i].Year == scene.Session.Year || country.Events[i].Year == 0)
                && (country.Events[i].City == "" || country.Events[i].City == city.Name.Original))
                {
                    tooltip.AddStatsLine("<!cl:" + country.Events[i].Name + ":" + country.Events[i].Translated_name + ">", StrConversions.PercentChange(country.Events[i].Tourism / 100f), true, 1);
                }
            }
        }

        /// <summary>
        /// Builds the bottom section as a 304 px grid. A header row holds the title and a toggle
        /// button for switching between travelers and traffic, and a scroll list fills the rest.
        /// The scroll position is remembered per city under "c_&lt;city id&gt;ts".
        /// </summary>
        void GetTravelers()
        {
            Grid grid = new Grid(new ContentRectangle(0, 0, 0, 304), 1, 2, SizeType.Weight);
            grid.horizontal_alignment = HorizontalAlignment.Stretch;
            grid.Margin_local = new FloatSpace(0, MainData.Margin_content, 0, 0);
            AddControl(grid, "travelers");
            grid.SetRow(0, SizeType.Pixels, MainData.Size_button);
            Label label = LabelPresets.GetBold(Localization.GetGeneral("travelers"), Scene.Engine);
            label.horizontal_alignment = HorizontalAlignment.Stretch;
            label.Opacity = 0.75f;
            grid.Transfer(label, 0, 0, 1, 1);
            ButtonItem _button = ButtonPresets.TextGreenPulse(ContentRectangle.Stretched, "", Scene.Engine);
            _button.Control.Margin_local = new FloatSpace(MainData.Size_button * 2, 0);
            grid.Transfer(_button.Control, 0, 0, 1, 1);
            _button.Label.Text = show_travelers ? Localization.GetGeneral("travelers") : Localization.GetInfrastructure("traffic");
            _button.Control.OnButtonPress += () =>
            {
                ToggleBottom(_button.Label);
            };
            _button.Control.OnMouseStillTime += () =>
            {
                GetToggleTooltip(_button.Control);
            };

            travelers = new ControlCollection(ContentRectangle.Zero);
            travelers.horizontal_alignment = HorizontalAlignment.Stretch;
            ScrollSettings scroll_settings = ContentPreset.GetScrollSettingsNoMargin();
            scroll_settings.history = "c_" + City.City.City_id.ToString() + "ts";
            IControl content = ScrollPreset.GetVertical(ContentRectangle.Stretched, travelers, scroll_settings);
            grid.Transfer(content, 0, 1, 1, 1);
            items = new GrowArray<TravelersDest>(8);
            UpdateBottom();
        }
        /// <summary>
        /// Closes and drops every current row, because traveler rows and traffic rows are different
        /// controls. It then flips the mode and saves it. The next UpdateBottom builds rows of the
        /// new kind.
        /// </summary>
        void ToggleBottom(Label label)
        {
            for (int i = 0; i < items.Count; i++)
            {
                items[i].Control.CloseWithAnimation();
            }
            items.Clear();
            show_travelers = !show_travelers;
            label.Text = show_travelers ? Localization.GetGeneral("travelers") : Localization.GetInfrastructure("traffic");
            UIHistory.Add(City.City.City_id.ToString() + "_st", show_travelers);
        }

        /// <summary>
        /// Rows persist across frames, but their counters are zeroed and refilled every frame. The
        /// rows are then sorted with the comparator for the current mode and animated to stacked
        /// positions over 0.2 s.
        /// </summary>
        void UpdateBottom()
        {
            for (int i = 0; i < items.Count; i++)
            {
                items[i].Reset();
            }
            for (int i = 0; i < all_items.Count; i++)
            {
                all_items[i].Reset();
            }
            if (show_travelers)
            {
                UpdateTravelers();
            }
            else
            {
                UpdateTraffic();
            }
            // all_items is refilled in both modes, because tooltip arrows rely on it whatever the
            // list shows.
            UpdateAllItems();
            items.Sort(show_travelers ? Compare : CompareTraffic);
            int y = 0;
            for (int i = 0; i < items.Count; i++)
            {
                Animation animation = AnimationPresets.Opacity(1, 0.2f);
                animation.Add(AnimationPresets.Location(new Vector2(0, y), 0.2f));
                items[i].Control.SetAnimation(animation);
                y += (int)items[i].Control.Size_local_total.Y;
            }
            travelers.Size_local = new Vector2(0, y);
            travelers.Parent.Parent.dirty_size = true;
        }
        /// <summary>
        /// Traffic mode counts levels, not people. The outgoing level to each destination goes into
        /// direct, and for each interested city, its level toward this city goes into indirect.
        /// Level × Tourism goes into going_home in both cases, for the tourism share shown on the
        /// row. No rows are removed here, so traffic rows stay until the mode is toggled.
        /// </summary>
        void UpdateTraffic()
        {
            for (int i = 0; i < City.Destinations.Items.Count; i++)
            {
                TravelersDest dest = GetTrafficItem(City.Destinations.Items[i].Destination.User);
                dest.direct += City.Destinations.Items[i].Level;
                dest.going_home += City.Destinations.Items[i].Level * City.Destinations.Items[i].Tourism;
            }
            for (int i = 0; i < City.Cities_interest.Count; i++)
            {
                for (int j = 0; j < City.Cities_interest[i].Destinations.Items.Count; j++)
                {
                    CityDestination cityDestination = City.Cities_interest[i].Destinations.Items[j];
                    if (cityDestination.Destination == City.City)
                    {
                        TravelersDest dest = GetTrafficItem(City.Cities_interest[i]);
                        dest.indirect += cityDestination.Level;
                        dest.going_home += cityDestination.Level * cityDestination.Tourism;
                        // Each interested city is counted once, at its first destination entry
                        // pointing here.
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Each entry adds at least 1 even when no one is traveling. Every destination therefore
        /// has a positive total, which keeps the arrow scaling in UpdateTravelers from dividing by
        /// zero for listed cities. For example, 0 people counts as 1.
        /// </summary>
        void UpdateAllItems()
        {
            for (int i = 0; i < City.Destinations.Items.Count; i++)
            {
                GetFromAllItems(City.Destinations.Items[i].Destination.User).direct += Math.Max(City.Destinations.Items[i].People, 1);
            }
            for (int i = 0; i < City.Indirect.Count; i++)
            {
                GetFromAllItems(City.Indirect[i].Destination.User).indirect += Math.Max(City.Indirect[i].People, 1);
            }
            for (int i = 0; i < City.Returns.Count; i++)
            {
                GetFromAllItems(City.Returns[i].Home.User).going_home += Math.Max(City.Returns[i].Ready, 1);
            }
        }
        /// <summary>
        /// Returns the entry for the destination, creating one with no control if needed. Its
        /// counters are reset each frame in UpdateBottom.
        /// </summary>
        TravelersDest GetFromAllItems(CityUser destination)
        {
            for (int i = 0; i < all_items.Count; i++)
            {
                if (all_items[i].Destination == destination)
                {
                    return all_items[i];
                }
            }
            TravelersDest dest = new TravelersDest(destination, null);
            all_items.Add(dest);
            return dest;
        }
        /// <summary>
        /// Travelers mode counts actual people. Direct passengers, passengers who go on from here,
        /// and passengers ready to return home are added to their destination's row, and zero
        /// counts are skipped so empty cities get no row.
        /// </summary>
        void UpdateTravelers()
        {
            //deal with the direct
            for (int i = 0; i < City.Destinations.Items.Count; i++)
            {
                if (City.Destinations.Items[i].People != 0)
                {
                    GetTravelerItem(City.Destinations.Items[i].Destination.User).direct += City.Destinations.Items[i].People;
                }
            }
            for (int i = 0; i < City.Indirect.Count; i++)
            {
                if (City.Indirect[i].People != 0)
                {
                    GetTravelerItem(City.Indirect[i].Destination.User).indirect += City.Indirect[i].People;
                }
            }
            for (int i = 0; i < City.Returns.Count; i++)
            {
                if (City.Returns[i].Ready != 0)
                {
                    GetTravelerItem(City.Returns[i].Home.User).going_home += City.Returns[i].Ready;
                }
            }
            // Rows whose total ended at zero this frame are closed and removed. The loop runs
            // backwards so RemoveAt does not skip the next row.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (!items[i].Valid())
                {
                    items[i].Control.CloseWithAnimation();
                    items.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Finds or creates a traveler row. A new row is a non-clickable panel, hidden at opacity 0
        /// until UpdateBottom fades it in, showing the city name and a live total of passengers.
        /// Hovering shows the traveler tooltip.
        /// </summary>
        TravelersDest GetTravelerItem(CityUser destination)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Destination == destination)
                {
                    return items[i];
                }
            }
            Panel button = new Panel(new ContentRectangle(0f, 0f, 0, MainData.Size_button), MainData.Panel_general);
            button.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Margin_local = new FloatSpace(MainData.Margin_content_items, MainData.Margin_content_items / 2);
            button.use_multi_texture = true;
            button.Opacity = 0f;
            travelers.Transfer(button);
            ControlCollection content = new ControlCollection(ContentRectangle.Stretched);
            button.TransferContent(content);

            string country = destination.City.GetCountry(Scene).Name.GetTranslation(Localization.Language);
            Label _label = LabelPresets.GetDefault(destination.GetNameWithIcon(Scene), Scene.Engine);
            _label.Margin_local = new FloatSpace(MainData.Margin_content);
            content.Transfer(_label);

            _label = LabelPresets.GetBold("", Scene.Engine, LabelPresets.Color_stats);
            _label.horizontal_alignment = HorizontalAlignment.Right;
            _label.Margin_local = new FloatSpace(MainData.Margin_content);
            content.Transfer(_label);

            TravelersDest _result = new TravelersDest(destination, button);
            items.Add(_result);
            _label.OnUpdate += () =>
            {
                _label.Text = "<!cicon_passenger> " + StrConversions.CleanNumber(_result.Total());
            };
            button.OnMouseStillTime += () =>
            {
                GetTravelerTooltip(_result);
            };
            return _result;
        }
        /// <summary>
        /// Finds or creates a traffic row. A new row is a clickable button that shows a direction
        /// icon, the city name, an optional tourism share and the combined level. A first press
        /// tracks the city, and a second press while it is tracked selects it.
        /// </summary>
        TravelersDest GetTrafficItem(CityUser destination)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Destination == destination)
                {
                    return items[i];
                }
            }
            //if doesn't exist
            Button button = ButtonPresets.GetBlack(new ContentRectangle(0f, 0f, 0, MainData.Size_button), Scene.Engine, out ControlCollection content);
            button.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Margin_local = new FloatSpace(MainData.Margin_content_items, MainData.Margin_content_items / 2);
            button.use_multi_texture = true;
            button.Opacity = 0f;
            travelers.Transfer(button);

            string country = destination.City.GetCountry(Scene).Name.GetTranslation(Localization.Language);
            string destination_name = destination.GetNameWithIcon(Scene);
            Label _dest = LabelPresets.GetDefault("", Scene.Engine);
            _dest.Margin_local = new FloatSpace(MainData.Margin_content);
            content.Transfer(_dest);

            Label _label = LabelPresets.GetBold("", Scene.Engine, LabelPresets.Color_stats);
            _label.horizontal_alignment = HorizontalAlignment.Right;
            _label.Margin_local = new FloatSpace(MainData.Margin_content);
            content.Transfer(_label);

            TravelersDest _result = new TravelersDest(destination, button);
            items.Add(_result);
            _label.OnUpdate += () =>
            {
                _label.Text = "<!cicon_star> " + StrConversions.CleanNumber(_result.Traffic());
                if (_result.going_home == 0)
                {
                    _dest.Text = _result.GetTrafficIcon() + destination_name;
                }
                else
                {
                    // The tourism share is going_home / 100 / traffic. With direct 4 and
                    // going_home 200, that is 200 / 100 / 4 = 0.5, shown as +50%.
                    float tourism = _result.going_home / 100f / _result.Traffic();
                    _dest.Text = _result.GetTrafficIcon() + destination_name + " <!#" + ColorUtility.GetHex(LabelPresets.Color_positive) + ">" + StrConversions.PercentChange(tourism);
                }
            };
            button.OnButtonPress += () =>
            {
                if (Scene.tracking == _result.Destination)
                {
                    _result.Destination.Select(Scene, true);
                }
                else
                {
                    Scene.tracking = _result.Destination;
                }
            };
            button.OnMouseStillTime += () =>
            {
                GetTrafficTooltip(_result);
            };
            return _result;
        }
        void GetToggleTooltip(IControl parent)
        {
            TooltipPreset tooltip = TooltipPreset.Get(Localization.GetInfrastructure("traffic_toggle"), Scene.Engine, can_lock: true);
            tooltip.AddDescription(Localization.GetInfo("traffic"));
            tooltip.AddToControlAbove(parent);
        }
        /// <summary>
        /// Builds the traffic tooltip. The level is shown out of twice the per-destination maximum,
        /// because traffic adds the outgoing and incoming levels. Passengers per month scale with
        /// that combined level. Lines and map arrows for the city follow.
        /// </summary>
        void GetTrafficTooltip(TravelersDest destination)
        {
            TooltipPreset tooltip = TooltipPreset.Get(Localization.GetInfrastructure("traffic"), Scene.Engine, can_lock: true);
            string route = City.GetNameWithIcon(Scene) + " " + destination.GetTrafficIcon() + destination.Destination.GetNameWithIcon(Scene);
            tooltip.AddBoldLabel(route);
            tooltip.AddSeparator();
            tooltip.AddDescription(Localization.GetInfo("traffic"));
            tooltip.AddSpace();
            tooltip.AddDescription(Localization.GetInfo("destination"));
            tooltip.AddSeparator();

            tooltip.AddStatsLine(Localization.GetCity("level"), StrConversions.OutOf(destination.Traffic(), MainData.Defaults.Max_level_destination * 2));
            tooltip.AddStatsLine(Localization.GetCity("passengers_per_month"), "<!cicon_passenger> " + StrConversions.CleanNumber(MainData.Defaults.GetMinPassengersPerMonth() * destination.Traffic()));
            tooltip.AddStatsLine(Localization.GetGeneral("max"), "<!cicon_passenger> " + StrConversions.CleanNumber(MainData.Defaults.GetMaxPassengersPerMonth() * 2), true, 1);

            tooltip.AddSeparator();
            tooltip.AddStatsLine(Localization.GetGeneral("distance"), () => StrConversions.GetDistance(GameScene.GetDistance(City, destination.Destination)));

            AttachLines(tooltip, City, destination.Destination, Scene);
            CityDestination cityDestination = null;
            for (int i = 0; i < City.Destinations.Items.Count; i++)
            {
                if (City.Destinations.Items[i].Destination.User == destination.Destination)
                {
                    cityDestination = City.Destinations.Items[i];
                    break;
                }
            }
            SetUpArrows(destination.Destination, tooltip.Main_control);

            tooltip.AddToControlAuto(destination.Control);
        }
        /// <summary>
        /// Ordering predicate for traffic rows. Higher traffic comes first, then names in ascending
        /// order, then the lower city id when the names match.
        /// </summary>
        bool CompareTraffic(TravelersDest a, TravelersDest b)
        {
            int al = a.Traffic();
            int bl = b.Traffic();
            if (al == bl)
            {
                if (a.Destination.Name == b.Destination.Name)
                {
                    return a.Destination.City.City_id < b.Destination.City.City_id;
                }
                return a.Destination.Name.CompareTo(b.Destination.Name) < 0;
            }
            return al > bl;
        }
        /// <summary>
        /// Same ordering as CompareTraffic, but on the total that includes returning passengers. It
        /// is used in travelers mode.
        /// </summary>
        bool Compare(TravelersDest a, TravelersDest b)
        {
            int al = a.Total();
            int bl = b.Total();
            if (al == bl)
            {
                if (a.Destination.Name == b.Destination.Name)
                {
                    return a.Destination.City.City_id < b.Destination.City.City_id;
                }
                return a.Destination.Name.CompareTo(b.Destination.Name) < 0;
            }
            return al > bl;
        }

        /// <summary>
        /// Builds the traveler tooltip. It shows live totals split into direct, connecting and
        /// returning passengers. A warning with the connecting capacity is added when
        /// Accepts_indirect exceeds 20. The tooltip also lists the origin of each group of
        /// connecting passengers bound for this destination, with alternating shading, followed by
        /// lines and arrows.
        /// </summary>
        void GetTravelerTooltip(TravelersDest destination)
        {
            TooltipPreset tooltip = GeneralTooltips.GetPassengers(Scene.Engine);
            tooltip.AddSeparator();
            tooltip.AddStatsLine(Localization.GetGeneral("passengers"), () => "<!cicon_passenger> " + StrConversions.CleanNumber(destination.Total()));
            tooltip.AddStatsLine(Localization.GetCity("direct"), () => "<!cicon_passenger> " + StrConversions.CleanNumber(destination.direct), true, 1);
            tooltip.AddStatsLine(Localization.GetCity("connecting"), () => "<!cicon_passenger> " + StrConversions.CleanNumber(destination.indirect), true, 1);
            tooltip.AddStatsLine(Localization.GetCity("returning"), () => "<!cicon_passenger> " + StrConversions.CleanNumber(destination.going_home), true, 1);

            if (City.Accepts_indirect > 20)
            {
                tooltip.AddSpace();
                tooltip.AddDescription("<!cicon_error:32>" + Localization.GetInfo("city_no_indirect")).Color = LabelPresets.Color_negative;
                tooltip.AddStatsLine(Localization.GetCity("connecting"), () => StrConversions.OutOf(City.GetTotalIndirect(), City.GetMaxIndirect()), true, 1);
            }
            if (destination.indirect != 0)
            {
                tooltip.AddSeparator();
                tooltip.AddBoldLabel(Localization.GetCity("connecting"));
                tooltip.AddSpace();
                bool open_up = false;
                for (int i = 0; i < City.Indirect.Count; i++)
                {
                    if (City.Indirect[i].Destination == destination.Destination.City)
                    {
                        Passengers _item = City.Indirect[i];
                        string name = _item.Start.User.GetNameWithIcon(Scene);
                        tooltip.AddStatsLine(name, () => StrConversions.CleanNumber(_item.People), open_up);
                        open_up = !open_up;
                    }
                }
            }

            AttachLines(tooltip, City, destination.Destination, Scene);

            SetUpArrows(destination, tooltip.Main_control);

            tooltip.AddToControlAuto(destination.Control);
        }
        /// <summary>
        /// Finds the all_items entry for the city and draws its arrows. Nothing is drawn when the
        /// city has no entry.
        /// </summary>
        void SetUpArrows(CityUser destination, IControl main_control)
        {
            for (int i = 0; i < all_items.Count; i++)
            {
                if (all_items[i].Destination == destination)
                {
                    SetUpArrows(all_items[i], main_control);
                    return;
                }
            }
        }
        /// <summary>
        /// Arrows are computed once straight away, then again every frame through the tooltip's
        /// update event. They are destroyed when the tooltip closes, so their lifetime matches it.
        /// </summary>
        void SetUpArrows(TravelersDest destination, IControl main_control)
        {
            GrowArray<PathArrow> _routes = new GrowArray<PathArrow>(8);
            UpdateTravelers(_routes, destination, main_control);
            main_control.OnUpdate += () =>
            {
                UpdateTravelers(_routes, destination, main_control);
            };
            main_control.OnClose += () =>
            {
                for (int i = 0; i < _routes.Count; i++)
                {
                    _routes[i].Destroy(Scene, true);
                }
            };
        }
        /// <summary>
        /// Recomputes the arrow set for one destination each frame. The steps are: advance the
        /// arrows, zero all strengths, add the direct and returning passengers along a searched
        /// path, add connecting passengers along their own paths, rescale, and remove any arrow
        /// left at zero. Legs before this city are drawn in the negative color, and legs from this
        /// city onwards in the positive color.
        /// </summary>
        void UpdateTravelers(GrowArray<PathArrow> routes, TravelersDest destination, IControl main_control)
        {
            //value in arrows.strength is a multiplier for how large an arrow is
            if (main_control.Ui != null)
            {
                for (int i = 0; i < routes.Count; i++)
                {
                    routes[i].Update(main_control.Ui.Frame_time, Scene, 1f);
                }
            }
            for (int i = 0; i < routes.Count; i++)
            {
                routes[i].strength = 0;
            }
            if (destination.direct + destination.going_home > 0 || destination.Total() == 0)
            {
                PathSearchData data = PathSearch.GetData(City.City, destination.Destination.City, Scene);
                data.Open.Add(new PathSearchNode(City.City, 0, 0, PathSearchNode.GetDistanceCost(City.City, destination.Destination.City), 0, 0));
                CityPath path = PathSearch.Get(City.City, destination.Destination.City, data, int.MaxValue, Scene, 1);
                // Direct and returning passengers are drawn together. A negative sum is raised to
                // 1 so the path still shows.
                int tr = destination.direct + destination.going_home;
                if (tr < 0)
                {
                    tr = 1;
                }
                if (path.Path != null)
                {
                    bool before = true;
                    for (int i = 0; i < path.Path.Length - 1; i++)
                    {
                        if (path.Path[i].User == City)
                        {
                            before = false;
                        }
                        AddRoute(routes, path.Path[i].User, path.Path[i + 1].User, tr, before);
                    }
                }
                else
                {
                    // Without a found path, a single straight arrow to the destination stands in.
                    AddRoute(routes, City, destination.Destination, tr, false);
                }
            }
            if (destination.indirect > 0)
            {
                for (int i = 0; i < City.Indirect.Count; i++)
                {
                    if (City.Indirect[i].Destination == destination.Destination.City)
                    {
                        // Connecting passengers follow their own stored path from their origin, so
                        // the legs leading into this city come before it and are marked as before.
                        City[] path = City.Indirect[i].GetPath();
                        bool before = true;
                        for (int j = 0; j < path.Length - 1; j++)
                        {
                            if (path[j].User == City)
                            {
                                before = false;
                            }
                            AddRoute(routes, path[j].User, path[j + 1].User, City.Indirect[i].People, before);
                        }
                    }
                }
            }
            for (int i = routes.Count - 1; i >= 0; i--)
            {
                // Strength becomes the share of the total times 5, with a minimum of 1. With a
                // total of 10, a leg carrying 4 gets 2, and a leg carrying 1 gets 0.5, which is
                // raised to 1.
                routes[i].strength = routes[i].strength / destination.Total() * 5;
                if (routes[i].strength == 0)
                {
                    routes[i].Destroy(Scene, true);
                    routes.RemoveAt(i);
                }
                else if (routes[i].strength < 1)
                {
                    routes[i].strength = 1;
                }
            }
        }
        /// <summary>
        /// Adds the strength to the arrow for this exact leg if there is one, otherwise creates it.
        /// A leg shared by several groups therefore grows instead of being drawn twice. The color
        /// is set only when the arrow is created.
        /// </summary>
        void AddRoute(GrowArray<PathArrow> routes, CityUser from, CityUser to, int strength, bool before)
        {
            for (int i = 0; i < routes.Count; i++)
            {
                if (routes[i].From == from && routes[i].To == to)
                {
                    routes[i].strength += strength;
                    return;
                }
            }
            //otherwise
            PathArrow create = new PathArrow(from, to, new NewRouteSettings(-1), Scene);
            create.strength = strength;
            if (before)
            {
                create.color = LabelPresets.Color_negative;
            }
            else
            {
                create.color = LabelPresets.Color_positive;
            }
            routes.Add(create);
        }
        /// <summary>
        /// With a hub, the generic hub tooltip is shown. Without one, it shows a buy tooltip, and
        /// if the player cannot build there, the reason with the player's current trust. The price
        /// is Hub_price times the session price adjustment, with inflation (stored in thousandths)
        /// and subsidies (stored in hundredths and shown as a discount) as separate lines.
        /// </summary>
        void GetHubTooltip(IControl parent)
        {
            if (City.Hubs.Count > 0)
            {
                GeneralTooltips.GetHub(Scene.Engine).AddToControlAuto(parent);
                return;
            }
            TooltipPreset tooltip = TooltipPreset.Get(Localization.GetCompany("buy_hub"), Scene.Engine);
            tooltip.AddDescription(Localization.GetInfo("hub"));
            Company company = Scene.Session.GetPlayer();
            if (!City.CanBuildHub(company))
            {
                tooltip.AddSeparator();
                tooltip.AddDescription(Localization.GetInfo("cant_buy_hub").Replace("{percent}", StrConversions.Percent((float)City.Trust.GetPercent(company.ID))));
            }
            tooltip.AddPrice(() => (long)((decimal)MainData.Defaults.Hub_price * Scene.Session.GetPriceAdjust()), Scene.currency, null, 0, "06");
            if (Scene.Session.Inflation != 0)
            {
                tooltip.AddPricePercentage(() => Scene.Session.Inflation / 1000f, Localization.GetGeneral("inflation"), 1, "07");
            }
            if (Scene.Session.Subsidies != 0)
            {
                tooltip.AddPricePercentage(() => -Scene.Session.Subsidies / 100f, Localization.GetGeneral("discount"), 1, "08");
            }
            tooltip.AddToControlAuto(parent);
            // Lets the tooltip compare the price against the player's current wealth.
            tooltip.player_wealth = () => Scene.Session.GetPlayer().Wealth;
        }
        /// <summary>
        /// Clears any nested controls first. With a hub, it opens the hub panel unless the hub is
        /// already selected. Without a hub, the buy is refused, with an error sound and a dialog,
        /// when money or trust is short, unless cheats are on. A price above 10,000,000 asks for
        /// confirmation, and a lower price buys at once.
        /// </summary>
        void OpenHub()
        {
            if (Main_control.Ui == null)
            {
                return;
            }
            Main_control.Ui.ClearNestedControls();
            Hub hub = City.Hubs.Count > 0 ? City.Hubs[0] : null;
            if (hub == null)
            {
                Company company = Scene.Session.GetPlayer();
                long money = (long)((decimal)MainData.Defaults.Hub_price * Scene.Session.GetPriceAdjust());
                if (company.Wealth < money && !Scene.Session.GetPlayer().Cheats)
                {
                    MainData.Sound_error.Play();
                    ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, () => { }, Scene.Engine, price: money);
                    return;
                }
                if (!City.CanBuildHub(company) && !Scene.Session.GetPlayer().Cheats)
                {
                    MainData.Sound_error.Play();
                    ConfirmUI.Get(Localization.GetCompany("cant_buy_hub"), Localization.GetInfo("cant_buy_hub").Replace("{percent}", StrConversions.Percent((float)City.Trust.GetPercent(company.ID))), null, () => { }, Scene.Engine);
                    return;
                }
                if (money > 10000000)
                {
                    ConfirmUI.Get(Localization.GetCompany("buy_hub"), Localization.GetInfo("hub"), () => { }, DoBuyHub, Scene.Engine, price: money);
                }
                else
                {
                    DoBuyHub();
                }
            }
            else
            {
                if (!Scene.Selection.IsSelected(hub))
                {
                    Scene.Selection.AddUI(new HubUI(City, hub, Scene));
                }
            }
        }
        /// <summary>
        /// Checks money again, because a confirmation may be accepted after the player's wealth has
        /// changed. It then queues the buy command for the player and this city. The hub appears
        /// once the command is processed, and UpdateHubIcon then switches the button.
        /// </summary>
        void DoBuyHub()
        {
            Company company = Scene.Session.GetPlayer();
            long money = (long)((decimal)MainData.Defaults.Hub_price * Scene.Session.GetPriceAdjust());
            if (company.Wealth < money && !Scene.Session.GetPlayer().Cheats)
            {
                ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, () => { }, Scene.Engine, price: money);
                MainData.Sound_error.Play();
                return;
            }
            MainData.Sound_buy.Play();
            Scene.Session.Commands.Add(new CommandBuyHub(Scene.Session.Player, City.City.City_id, true));
        }

        /// <summary>
        /// Counters for one city in the bottom list. In travelers mode they hold people: direct,
        /// connecting and returning. In traffic mode direct and indirect hold outgoing and incoming
        /// levels, and going_home holds level × tourism.
        /// </summary>
        public class TravelersDest
        {
            public int direct;
            public int indirect;
            public int going_home;
            public CityUser Destination { get; private set; }
            public IControl Control { get; private set; }
            public TravelersDest(CityUser destination, IControl control)
            {
                Destination = destination;
                Control = control;
            }
            /// <summary>
            /// With no indirect count only the right arrow is shown, and with no direct count only
            /// the left arrow. Otherwise both are shown. In traffic mode this reads as outgoing,
            /// incoming or two-way.
            /// </summary>
            public string GetTrafficIcon()
            {
                if (indirect == 0)
                {
                    return "<!cicon_right> ";
                }
                if (direct == 0)
                {

                    return "<!cicon_left> ";
                }
                return "<!cicon_left><!cicon_right> ";
            }
            public int Traffic()
            {
                return direct + indirect;
            }
            public int Total()
            {
                return direct + indirect + going_home;
            }
            /// <summary>
            /// A row is kept only while it carries at least one person or level in total.
            /// </summary>
            public bool Valid()
            {
                return Total() > 0;
            }
            public void Reset()
            {
                direct = indirect = going_home = 0;
            }
        }
        /// <summary>
        /// Links a destination's original index in City.Destinations.Items to its fulfillment and
        /// its row control, so rows can be sorted while still reading the right data.
        /// </summary>
        public struct DestinationLink
        {
            public int destination;
            public float fullfilment;
            public IControl control;
            public DestinationLink(int destination, float fullfilment, IControl control)
            {
                this.destination = destination;
                this.fullfilment = fullfilment;
                this.control = control;
            }
        }
    }
}
