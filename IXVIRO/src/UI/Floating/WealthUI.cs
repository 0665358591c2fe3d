/*
 * Builds a floating finance window for one company: company value with a history chart, bank
 * balance and loan controls, a month or year selector, and a sortable list of income or expense
 * lines for the chosen period. The shared DateOffset field drives every period-dependent figure,
 * so moving it through the date buttons changes all the lambdas that read it. Construction lays
 * out the sections in a fixed order and then hooks Update into the main control loop. Update then
 * advances the offset and rebuilds the list values on each tick. Only the company ID is saved, and
 * reloading rebuilds the whole window from it.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.UI.Stats;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Linq;

namespace IXVIRO.UI.Floating;

public class WealthUI : IFloatUI
{
    /// <summary>
    /// Period currently shown; read by balance, profit, income, expense and item lambdas and moved
    /// by the date buttons.
    /// </summary>
    DateOffset offset;
    /// <summary>
    /// Container inside the scroll view that holds the rows of the active category; PopulateItems
    /// sets its height.
    /// </summary>
    ControlCollection items_collection;
    /// <summary>
    /// Rows of the active category, replaced with new Item objects on each category switch.
    /// </summary>
    GrowArray<Item> items;
    /// <summary>
    /// Income and expense buttons, in that order; the disabled one marks the active category, which
    /// PopulateItems reads from index 0.
    /// </summary>
    Button[] categories;
    public GameScene Scene { get; private set; }
    public Company Company { get; private set; }

    public WealthUI(Company company, GameScene scene) : base(null, scene)
    {
        // The offset must exist before Contruct, because GetDate reads its text.
        offset = new DateOffset(scene.Session);
        Scene = scene;
        Company = company;

        Contruct();

        MainData.Sound_finances.Play();
    }

    public WealthUI(ReadingStream stream, GameScene scene) : base(null, scene)
    {
        offset = new DateOffset(scene.Session);
        Scene = scene;
        // SetData has to run before Contruct, since every section reads Company.
        SetData(stream, scene);

        Contruct();
    }

    private void Update()
    {
        // Stops the per-tick refresh once the window is closing or detached, so later ticks do not
        // touch a window that is no longer shown.
        if (Main_control.Closing || Main_control.Ui is null) return;

        // The company header is built again only when the command queue reports changed company
        // info, not on every tick.
        if (Scene.Session.Commands.company_info_changed) GetCompany();
        offset.Update(Scene.Session);
        // Runs every tick, so row values, colors and their order follow live data.
        PopulateItems();
    }

    /// <summary>
    /// One row of the income or expense list: a name and a getter that reads the amount for the
    /// current period.
    /// </summary>
    public class Item
    {
        public IControl Control { get; private set; }
        public Label Label { get; private set; }
        public string Name { get; private set; }
        public Func<long> Get { get; private set; }

        public Item(string name, Func<long> get, GameScene scene)
        {
            Get = get;
            Name = name;
            GetControl(scene);
        }

        private void GetControl(GameScene scene)
        {
            var control = new ControlCollection(ContentRectangle.Zero);
            control.horizontal_alignment = HorizontalAlignment.Stretch;
            control.Margin_local = new(0, MainData.Margin_content_items / 2f);
            // Rows start fully transparent; PopulateItems animates opacity to 1, which fades each
            // new row in.
            control.Opacity = 0f;
            Control = control;
                
            var bcg = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
            bcg.Opacity = 0.1f;
            control.Transfer(bcg);

            var label = LabelPresets.GetText(Name, scene.Engine, 300);
            label.Margin_local = new(MainData.Margin_content);
            label.Opacity = 0.75f;
            control.Transfer(label);
            // Presumably adds link handling to the name label's text, attached through the row
            // control.
            FontExtraDraw.AddLinks(label, control, scene.Engine);

            Label = LabelPresets.GetBold("", scene.Engine);
            Label.horizontal_alignment = HorizontalAlignment.Right;
            Label.Margin_local = new(MainData.Margin_content * 2);
            control.Transfer(Label);

            // Row height is the name text height plus its vertical margin, so all rows of one font
            // share a height.
            control.Size_local = new(label.GetSizeText.Y + label.Margin_local.Height);
        }
    }

    /// <summary>
    /// Section order is the top-to-bottom layout order. The items array and SelectIncome must come
    /// after GetBottom and GetItems, because SelectIncome writes to categories and clears
    /// items_collection.
    /// </summary>
    private void Contruct()
    {
        AddHeader(Localization.GetGeneral("bank_balance"));
        GetCompany();
        GetValue();
        EndBack();

        StartBack();
        GetBankBalance();
        EndBack();

        GetDate();
        StartBack();
        GetBottom();
        GetItems();
        EndBack();

        Finalize(600);
        items = new(8);
        SelectIncome();
        Main_control.OnUpdate += Update;
    }

    /// <summary>
    /// Also called from Update after company info changes; it passes the same "company" key each
    /// time.
    /// </summary>
    private void GetCompany()
    {
        AddControl(BaseVehicleUI.GetCompany(Company, Scene), "company");
    }

    private void GetBankBalance()
    {
        // Loan buttons are offered only when the shown company is the player's, which also adds a
        // third grid row for them.
        var player = Scene.Session.Player == Company.ID;
        var grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button * (player ? 3 : 2), 1), 2, player ? 3 : 2);
        grid.Margin_local = new(MainData.Margin_content, MainData.Margin_content_items, MainData.Margin_content, MainData.Margin_content_items);
        grid.horizontal_alignment = HorizontalAlignment.Center;
        grid.mouse_pass = false;
        AddControl(grid, "bank");

        var currency = Scene.currency;
        CompanyUI.AddStats(grid, 0, Localization.GetGeneral("bank_balance"), () => StrConversions.GetBalance(Company.Wealth, currency), Scene, true, () => Company.Wealth < 0 ? LabelPresets.Color_negative : LabelPresets.Color_main);
        CompanyUI.AddStats(grid, 1, Localization.GetGeneral("loan"), () => StrConversions.GetBalance(Company.Loan, currency), Scene);

        if (!player) return;

        var borrow = ButtonPresets.TextGeneral(ContentRectangle.Stretched, Localization.GetGeneral("borrow"), Scene.Engine).Control;
        borrow.Margin_local = new(MainData.Margin_content, 0, MainData.Margin_content_items / 2f, 0);
        grid.Transfer(borrow, 0, 2);

        var pay_back = ButtonPresets.TextGeneral(ContentRectangle.Stretched, Localization.GetGeneral("pay_back"), Scene.Engine).Control;
        pay_back.Margin_local = new(MainData.Margin_content_items / 2f, 0, MainData.Margin_content, 0);
        grid.Transfer(pay_back, 1, 2);

        borrow.OnMouseStillTime += () => GetBorrowTooltip(borrow);
        borrow.OnButtonPress += BorrowLoan;

        pay_back.OnMouseStillTime += () => GetPayBackTooltip(pay_back);
        pay_back.OnButtonPress += PayBackLoan;
    }

    private void BorrowLoan()
    {
        // A result of zero or less means there is no room left under the maximum loan, so nothing
        // is sent and the error sound plays.
        var amount = GetBorrowLoanAmount();
        if (amount <= 0)
        {
            MainData.Sound_error.Play();
            return;
        }
        MainData.Sound_buy.Play();
        // The change is queued as a command rather than applied directly, so Company.Loan updates
        // only when the session processes it.
        Scene.Session.Commands.Add(new CommandLoan(Company.ID, amount));
    }

    private long GetBorrowLoanAmount()
    {
        // Borrows at most one loan step without going past the maximum. Example: max 500000, loan
        // 450000, step 100000 gives min(50000, 100000) = 50000.
        return Math.Min(MainData.Defaults.GetMaxLoan(Company, Scene) - Company.Loan, MainData.Defaults.Loan_step);
    }

    private void PayBackLoan()
    {
        var amount = GetPayBackLoanAmount();
        // The amount is already capped at max(Wealth, 0), so this only rejects when Wealth is
        // negative: the amount is then 0, which is greater than a negative Wealth.
        if (amount > Company.Wealth)
        {
            MainData.Sound_error.Play();
            return;
        }
        MainData.Sound_sell.Play();
        // Repayment reuses the loan command with a negated amount.
        Scene.Session.Commands.Add(new CommandLoan(Company.ID, -amount));
    }

    private long GetPayBackLoanAmount()
    {
        // Repays the smallest of the current loan, one loan step and non-negative wealth. Example:
        // loan 250000, step 100000, wealth 60000 gives 60000.
        return Math.Min(Math.Min(Company.Loan, MainData.Defaults.Loan_step), Math.Max(Company.Wealth, 0));
    }

    /// <summary>
    /// Shared loan tooltip body. Its stat lines are lambdas, so they show live loan and maximum
    /// values while the tooltip is open.
    /// </summary>
    private TooltipPreset GetLoadBase()
    {
        var tool = GeneralTooltips.GetLoan(Scene.Engine);
        tool.AddSeparator();
        tool.AddStatsLine(Localization.GetGeneral("loan"), () => StrConversions.GetBalance(Company.Loan, Scene.currency));
        tool.AddStatsLine(Localization.GetCompany("max_loan"), () => StrConversions.GetBalance(MainData.Defaults.GetMaxLoan(Company, Scene), Scene.currency));
        // Loan_interest is divided by 100 before formatting, so the stored value is treated as a
        // whole percent.
        tool.AddStatsLine(Localization.GetGeneral("loan_interest"), () => StrConversions.Percent(MainData.Defaults.Loan_interest / 100f));
        return tool;
    }

    private void GetBorrowTooltip(IControl parent)
    {
        var tool = GetLoadBase();
        // The price line calls the same amount method that BorrowLoan uses, so the tooltip matches
        // what a click would request.
        tool.AddPrice(GetBorrowLoanAmount, Scene.currency, Localization.GetGeneral("borrow"));
        tool.AddToControlAuto(parent);
    }

    private void GetPayBackTooltip(IControl parent)
    {
        var tool = GetLoadBase();
        // Gives the tooltip the company's current wealth alongside the repayment price.
        tool.player_wealth = () => Company.Wealth;
        tool.AddPrice(GetPayBackLoanAmount, Scene.currency, Localization.GetGeneral("pay_back"));
        tool.AddToControlAuto(parent);
    }

    private void GetValue()
    {
        // One column and three rows: the value stat goes in row 0 and the chart spans rows 1 and
        // 2.
        var grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button * 3, 1), 1, 3);
        grid.Margin_local = new(MainData.Margin_content, MainData.Margin_content_items, MainData.Margin_content, MainData.Margin_content_items);
        grid.horizontal_alignment = HorizontalAlignment.Center;
        grid.mouse_pass = false;
        AddControl(grid, "value");

        grid.OnMouseStillTime += () => GeneralTooltips.GetCompanyValue(Scene.Engine, Company).AddToControlAuto(grid);

        var currency = Scene.currency;
        CompanyUI.AddStats(grid, 0, Localization.GetCompany("company_value"), () => StrConversions.GetBalance(Company.GetValue(Scene), currency), Scene);
        var settings = new GraphSettings(GetValue, 12, -1, 0, 2, 2f, 0)
        {
            update_tooltip = UpdateGraphTooltip
        };    
        // The chart reads its points through GetValue(int) and fills each point's tooltip through
        // UpdateGraphTooltip.
        grid.Transfer(ChartLine.GetSingle(settings, true, Company.GetGridColor()), 0, 1, 1, 2);
    }

    /// <summary>
    /// The chart point id is used as a month offset, so the tooltip shows value, operating profit
    /// and balance for that past month.
    /// </summary>
    private void UpdateGraphTooltip(TooltipPreset tooltip, GraphSettings settings, int id)
    {
        // A new DateOffset is used here so that hovering the chart does not move the window's
        // shared offset.
        DateOffset date = new(Scene.Session);
        date.month_offset = id;

        tooltip.Header.Text = StrConversions.GetBalance(settings.get(id), Scene.currency);
        tooltip.AddStatsLine(Localization.GetGeneral("time_date"), date.ToString(), false, 0, "date");
        tooltip.AddSeparator("sep");
        tooltip.AddStatsLine(Localization.GetCompany("operating_profit"), () => StrConversions.GetBalance(Company.GetOperatingProfit(date), Scene.currency), false, 0, "pr");
        tooltip.AddStatsLine(Localization.GetGeneral("balance"), () => StrConversions.GetBalance(Company.Balance.Get(date), Scene.currency), false, 0, "eff");
    }

    private long GetValue(int step)
    {
        // Step 0 is the live value. Steps at or past the company's age return 0 because no history
        // exists yet. Example: with age 5, step 7 returns 0 and step 3 reads the stored offset 3.
        return step == 0 ? Company.GetValue(Scene) : (step >= Company.Age ? 0 : Company.Value.GetOffset(step));
    }

    private void GetDate()
    {
        // Five columns: previous button, spacer, date label, spacer and next button. Only column 2
        // has no fixed pixel width, so the date takes the remaining width.
        var grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button, 1), 5, 1);
        grid.horizontal_alignment = HorizontalAlignment.Center;
        grid.Margin_local = new(MainData.Margin_content_items, MainData.Margin_content, MainData.Margin_content_items, MainData.Margin_content_items);
        AddControl(grid, "date");

        grid.SetColumn(0, SizeType.Pixels, MainData.Size_button);
        grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
        grid.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);
        grid.SetColumn(4, SizeType.Pixels, MainData.Size_button);

        var previous = ButtonPresets.IconBlack(ContentRectangle.Stretched, MainData.Icon_left, Scene.Engine).Control;
        grid.Transfer(previous, 0);
        var date = ButtonPresets.TextBlack(ContentRectangle.Stretched, offset.ToString(), Scene.Engine);
        grid.Transfer(date.Control, 2);
        var next = ButtonPresets.IconBlack(ContentRectangle.Stretched, MainData.Icon_right, Scene.Engine).Control;
        grid.Transfer(next, grid.Columns_count - 1);

        grid.OnUpdate += () =>
        {
            // Going back is allowed only while the offset stays within the company's lifetime; age
            // 5 allows offsets up to 3 before pressing.
            previous.Enabled = offset.month_offset < Company.Age - 1;
            // Forward is disabled when a step forward would pass the present. Example: in month
            // mode (count 1) at offset 0, the check 0 - 1 >= 0 is false.
            next.Enabled = offset.month_offset - offset.count >= 0;
            date.Label.Text = offset.ToString();
        };

        previous.OnButtonPress += offset.MoveBack;
        next.OnButtonPress += offset.MoveForward;
        date.Control.OnButtonPress += () => 
        {
            // A count of 1 is month mode, so a click switches to year mode; any other count
            // switches back to month mode.
            if (offset.count == 1) offset.SetToYearMode();
            else offset.SetToMonthMode();
        };
    }

    private void GetBottom()
    {
        // Row 0 is 1.5 buttons tall and row 1 is 1 button tall; row 2, holding the category
        // buttons, gets the rest of the 4.5-button height.
        var grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button * 4.5f, 1), 2, 3);
        grid.horizontal_alignment = HorizontalAlignment.Center;
        grid.Margin_local = new(MainData.Margin_content, MainData.Margin_content_items, MainData.Margin_content, 0);
        AddControl(grid, "bottom");

        grid.SetRow(0, SizeType.Pixels, MainData.Size_button * 1.5f);
        grid.SetRow(1, SizeType.Pixels, MainData.Size_button * 1f);

        var images = new Image(ContentRectangle.Stretched, MainData.Panel_button_black);
        images.Color = Microsoft.Xna.Framework.Color.Black;
        images.Opacity = 0.5f;
        // The dark backing spans all columns of the first two rows only, behind balance and
        // operating profit.
        grid.Transfer(images, 0, 0, grid.Columns_count, 2);

        var currency = Scene.currency;
        CompanyUI.AddStats(grid, 0, Localization.GetGeneral("balance"), () => StrConversions.GetBalanceWithPlus(Company.Balance.Get(offset), currency),
            Scene, true, () => Company.Balance.Get(offset) >= 0 ? LabelPresets.Color_positive : LabelPresets.Color_negative);
        CompanyUI.AddStats(grid, 1, Localization.GetCompany("operating_profit"), () => StrConversions.GetBalanceWithPlus(Company.GetOperatingProfit(offset), currency),
            Scene, true, () => Company.GetOperatingProfit(offset) >= 0 ? LabelPresets.Color_positive : LabelPresets.Color_negative);

        // Each category button shows its period total with an explicit sign and is tinted by
        // category, not by sign.
        var income = GetCategoryButton(Localization.GetGeneral("income"), () => StrConversions.GetBalanceWithPlus(GetIncome(), currency), LabelPresets.Color_positive);
        var expenses = GetCategoryButton(Localization.GetGeneral("expenses"), () => StrConversions.GetBalanceWithPlus(GetExpenses(), currency), LabelPresets.Color_negative);
        income.OnButtonPress += SelectIncome;
        expenses.OnButtonPress += SelectExpenses;
        grid.Transfer(income, 0, 2);
        grid.Transfer(expenses, 1, 2);
        categories = new Button[] { income, expenses };
    }

    /// <summary>
    /// Builds a black button with the name on top and the live value below. The value function runs
    /// once at build time and again on every update.
    /// </summary>
    private Button GetCategoryButton(string name, Func<string> value, Microsoft.Xna.Framework.Color color)
    {    
        var cate = ButtonPresets.GetBlack(ContentRectangle.Stretched, Scene.Engine, out var c);
        
        var grid = new Grid(ContentRectangle.Stretched, 1, 2);
        c.Transfer(grid);

        var label = LabelPresets.GetBold(name, Scene.Engine);
        label.horizontal_alignment = HorizontalAlignment.Left;
        label.Opacity = 0.75f;
        grid.Transfer(label, 0, 0, 1, 1);

        var div = new Image(MainData.Panel_tooltip_separator);
        div.horizontal_alignment = HorizontalAlignment.Center;
        div.vertical_alignment = VerticalAlignment.Top;
        // The separator spans both rows and is anchored to the top, so it sits at the top of the
        // button.
        grid.Transfer(div, 0, 0, 1, 2);

        var val = LabelPresets.GetBold(value(), Scene.Engine);
        val.horizontal_alignment = HorizontalAlignment.Left;
        val.Color = color;
        grid.Transfer(val, 0, 1, 1, 1);

        val.OnUpdate += () =>
        {
            val.Text = value();
        };

        return cate;
    }

    private long GetIncome()
    {
        return Company.GetIncome(offset);
    }

    private long GetExpenses()
    {
        return Company.GetExpenses(offset);
    }

    private void GetItems()
    {
        items_collection = new ControlCollection(ContentRectangle.Zero);
        items_collection.horizontal_alignment = HorizontalAlignment.Stretch;
        var scroll = ScrollPreset.GetVertical(new ContentRectangle(0, 0, 0, MainData.Size_button * 7, 1), items_collection, ContentPreset.GetScrollSettings());
        scroll.horizontal_alignment = HorizontalAlignment.Center;
        scroll.Margin_local = new(MainData.Margin_content_items, 0);
        AddControl(scroll, "items");
    }

    /// <summary>
    /// Disabling the income button marks income as active; PopulateItems checks
    /// categories[0].Enabled to choose colors and sorting.
    /// </summary>
    private void SelectIncome()
    {
        categories[0].Enabled = false;
        categories[1].Enabled = true;
        // Each switch drops the old Item objects and builds new ones; ClearWithAnimation removes
        // their controls from the container.
        items.Clear();

        items.Add(new Item(Localization.GetCompany("income_road_vehicles"), () => Company.Income_road_vehicles.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("income_trains"), () => Company.Income_trains.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("income_planes"), () => Company.Income_planes.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("income_ships"), () => Company.Income_ships.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("vehicles_sold"), () => Company.Vehicles_sold.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("income_hubs"), () => Company.Income_hubs.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("company_shares"), () => Company.Shares_sold.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("dividends"), () => Company.Dividends_got.Get(offset), Scene));
        items.Add(new Item(Localization.GetTasks("grants"), () => Company.Grants.Get(offset), Scene));
        var grants = items.Last.Control as ControlCollection;
        // The row must catch the mouse itself, otherwise the grants tooltip hover event would not
        // fire on it.
        grants.mouse_pass = false;
        grants.OnMouseStillTime += () => GeneralTooltips.GetGrants(Scene.Engine).AddToControlAuto(grants);

        items_collection.ClearWithAnimation();
        // The new rows have no Ui yet, so PopulateItems transfers them into the container and
        // fades them in.
        PopulateItems();
    }

    private void SelectExpenses()
    {
        categories[0].Enabled = true;
        categories[1].Enabled = false;
        items.Clear();

        items.Add(new Item(Localization.GetCompany("expense_road_vehicles"), () => Company.Expense_road_vehicles.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("expense_road_vehicles_servicing"), () => Company.Expense_road_vehicles_servicing.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("expense_trains"), () => Company.Expense_trains.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("expense_trains_servicing"), () => Company.Expense_trains_servicing.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("expense_planes"), () => Company.Expense_planes.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("expense_planes_servicing"), () => Company.Expense_planes_servicing.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("expense_ships"), () => Company.Expense_ships.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("expense_ships_servicing"), () => Company.Expense_ships_servicing.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("expense_hubs"), () => Company.Expense_hubs.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("expense_infrastructure"), () => Company.Expense_infrastructure.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("vehicles_bought"), () => Company.Vehicles_bought.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("expense_loan"), () => Company.Expense_loan.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("company_shares"), () => Company.Shares_bought.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("dividends"), () => Company.Dividends_payed.Get(offset), Scene));
        items.Add(new Item(Localization.GetCompany("expense_pollution"), () => Company.Expense_pollution_tax.Get(offset), Scene));
        // Items.Last is the pollution row just added; it gets the same hover treatment as grants.
        var pollution = items.Last.Control as ControlCollection;
        pollution.mouse_pass = false;
        pollution.OnMouseStillTime += () => GeneralTooltips.GetPollution(Scene.Engine, Company).AddToControlAuto(pollution);

        items_collection.ClearWithAnimation();
        PopulateItems();
    }

    private void PopulateItems()
    {
        // This local float, the running y position of rows, hides the DateOffset field of the same
        // name inside this method.
        float offset = 0;
        var color = LabelPresets.Color_positive;

        // An enabled income button means expenses are active, so rows use the negative color and
        // the expense ordering.
        if (categories[0].Enabled)
        {
            color = LabelPresets.Color_negative;
            items.Sort(SmallerExpenses);
        }
        else 
        {
            items.Sort(SmallerIncome);
        }

        for (int i = 0; i < items.Count; i++)
        {
            // A control is transferred only when it is not attached yet, so repeated calls on each
            // tick do not add it twice.
            if (items[i].Control.Ui is null) items_collection.Transfer(items[i].Control);

            var value = items[i].Get();
            items[i].Label.Text = StrConversions.GetBalanceWithPlus(value, Scene.currency);
            items[i].Label.Color = color;

            var anim = AnimationPresets.Opacity(1, 0.2f);
            anim.Add(AnimationPresets.Location(new(0, offset), 0.2f));
            // Rows that are still transparent are placed at their target position first, so they
            // fade in where they belong and do not slide from the top.
            if (items[i].Control.Opacity == 0) items[i].Control.Location_local = new(0, offset);
            items[i].Control.SetAnimation(anim);

            // Uses the total size, margins included, so rows stack without overlapping.
            offset += items[i].Control.Size_local_total.Y;
        }

        items_collection.Size_local = new(0, offset);
        // The container sits two levels inside the scroll preset; marking that ancestor dirty
        // makes the scroll area lay out again with the new height.
        items_collection.Parent.Parent.dirty_size = true;
    }

    /// <summary>
    /// Returns true when a has the larger value; equal values fall back to ascending name order,
    /// which keeps ties in a stable order between ticks.
    /// </summary>
    private bool SmallerIncome(Item a, Item b)
    {
        var va= a.Get();
        var vb = b.Get();
        if (va == vb) return a.Name.CompareTo(b.Name) < 0;
        return va > vb;
    }

    /// <summary>
    /// Mirror of SmallerIncome: returns true when a has the smaller value, with the same name
    /// tie-break.
    /// </summary>
    private bool SmallerExpenses(Item a, Item b)
    {
        var va = a.Get();
        var vb = b.Get();
        if (va == vb) return a.Name.CompareTo(b.Name) < 0;
        return va < vb;
    }

    #region Saving
    /// <summary>
    /// Only the company ID is written; the reading constructor rebuilds the rest, so GetData and
    /// SetData must stay in step.
    /// </summary>
    public void GetData(SavingStream stream)
    {
        stream += Company.ID;
    }

    private void SetData(ReadingStream stream, GameScene scene)
    {
        // Reads the ID back as a ushort and uses it as the index into the session's company list.
        Company = scene.Session.Companies[(ushort)stream];
    }
    #endregion Saving
}
