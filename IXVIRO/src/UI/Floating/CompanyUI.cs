/*
 * Builds the floating panel for one company: its logo and name, a pie of its shares, a few live
 * stats, a value chart and, in cheat mode, extra buyout, take-control and AI buttons. A panel is
 * built either from a company object or from a saved company ID, and Construct then adds the
 * sections in a fixed order. For a company that is not bankrupt, Construct also hooks Update onto
 * the main control, and Update rebuilds parts of the panel when company info changes or a month
 * passes. Company changes made here, such as trades, renames, colours, dividends and buyouts, are
 * queued as commands on the session's command list rather than written to the company, and are
 * usually gathered first through confirm dialogs, pickers or tooltips.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.UI.Stats;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.UI.Floating
{
    public class CompanyUI : IFloatUI
    {
        /// <summary>
        /// The two logo layers are drawn on top of each other. Both fields are reassigned every
        /// time either presentation method runs, so they always point to the layers of the newest
        /// presentation.
        /// </summary>
        Image logo_back;
        Image logo_front;

        public GameScene Scene { get; private set; }
        /// <summary>
        /// Set by the first constructor or by SetData. Every section builder and closure in this
        /// class reads it, so it must be set before Construct runs.
        /// </summary>
        public Company Company { get; private set; }

        /// <summary>
        /// Used when the panel is opened during play. Scene and Company are set before Construct,
        /// because Construct reads Scene.Session to tell the player's company from others. Only
        /// this path plays the office sound.
        /// </summary>
        public CompanyUI(Company company, GameScene scene) : base(null, scene)
        {
            Scene = scene;
            Company = company;
            Construct();
            MainData.Sound_office.Play();
        }

        /// <summary>
        /// Used when the panel is restored from a save. SetData must run before Construct so that
        /// Company is already set. Unlike the other constructor, this one plays no sound.
        /// </summary>
        public CompanyUI(ReadingStream stream, GameScene scene) : base(null, scene)
        {
            Scene = scene;
            SetData(stream, scene);
            Construct();
        }

        /// <summary>
        /// Runs on every update of the main control. It is attached only if the company was not
        /// bankrupt when the panel was built, and it closes the panel once the company goes
        /// bankrupt later.
        /// </summary>
        void Update()
        {
            // Skips updates while the panel is closing or detached, so rebuilds never run against
            // a UI that is gone.
            if (Main_control.Closing || Main_control.Ui == null)
                return;

            // A bankrupt company closes the panel on the next update, before any rebuild could
            // reach its shares.
            if (Company.Bankrupt)
            {
                Scene.Selection.RemoveUI(Main_control);
                return;
            }

            // A change in company info rebuilds the presentation and the shares under their fixed
            // control keys. A new month refreshes only the shares, because ownership and unlock
            // thresholds can change monthly.
            if (Scene.Session.Commands.company_info_changed)
            {
                // The same player test as in Construct picks which presentation to rebuild, so the
                // player's own company keeps its editable version after a change.
                if (Company == Scene.Session.GetPlayer())
                {
                    GetPresentation();
                }
                else
                {
                    GetOtherPresentation();
                }

                GetShares();
                // The header text is set again here, so a rename shows as soon as the info change
                // is seen.
                Label_header.Text = $"<!cicon_company> {Company.Info.Name}";
            }
            else if (Scene.Session.New_month)
            {
                GetShares();
            }
        }

        void Locate()
        {
            // GetMostImportantHub may return null, for example when the company has no hubs. In
            // that case the click does nothing.
            var hub = Company.GetMostImportantHub();

            if (hub != null)
            {
                // Locate is the header's action. hub.City is used as an index into Scene.Cities,
                // and that city's User becomes the scene's tracking target.
                Scene.tracking = Scene.Cities[hub.City].User;
            }
        }

        void Construct()
        {
            // The header gets a text function and Locate as its action, so the header also works
            // as a jump-to-hub control.
            AddHeader(() => $"<!cicon_company> {Company.Info.Name}", Locate);

            // The player's own company gets the editable presentation, with colour, rename and
            // logo buttons. Any other company gets a read-only logo and name.
            if (Company == Scene.Session.GetPlayer())
            {
                GetPresentation();
            }
            else
            {
                GetOtherPresentation();
            }

            // A bankrupt company shows only its header and presentation. Shares, stats, finances
            // and the cheat controls are all left out.
            if (!Company.Bankrupt)
            {
                GetShares();
                GetStats();
                EndBack();
                GetFinances();
                GetAIControl();
            }
            // Buyout and take-control are considered only for live companies other than the
            // player's. Each of those two methods also returns at once unless cheats are on, so
            // without cheats this block adds nothing.
            if (Company != Scene.Session.GetPlayer() && !Company.Bankrupt)
            {
                GetBuyout();
                GetTakeControl();
            }
            if (Company.AI != null)
            {
                PopulateAIDebugInfo();
            }

            Finalize(600);

            // The update hook is attached only for companies that are live. A panel for a bankrupt
            // company stays static.
            if (!Company.Bankrupt)
            {
                Main_control.OnUpdate += Update;
            }
        }

        /// <summary>
        /// Returns ids of shares grouped by owner, owners with the most shares first,
        /// and finally unowned;
        /// </summary>
        /// <returns></returns>
        int[] GetSharesInOrder()
        {
            // Counts how many shares each owner holds. Entries equal to ushort.MaxValue mean the
            // share is unowned and are left out of the count.
            var grow = new GrowArray<ItemCount<ushort>>(8);

            // Owners has one entry per share. Each entry holds the owning company's ID, or
            // ushort.MaxValue when no one owns the share.
            for (int i = 0; i < Company.Shares.Owners.Length; i++)
            {
                if (Company.Shares.Owners[i] < ushort.MaxValue)
                {
                    // Find gives -1 when this owner has no entry yet, and that starts a new count
                    // of 1.
                    int p = grow.Find(c => c.Item == Company.Shares.Owners[i]);

                    if (p == -1)
                    {
                        grow.Add(new ItemCount<ushort>(Company.Shares.Owners[i], 1));
                    }
                    else
                    {
                        grow[p].count++;
                    }
                }
            }

            // Orders owners by descending share count. Owners with equal counts keep whatever
            // order the sort gives them, so their slices may swap between rebuilds.
            grow.Sort((a, b) => a.count > b.count);
            // The result has one slot per share and holds share indices, not owner IDs, so the
            // caller can read Owners[order[i]] for the i-th slice.
            int[] order = new int[Company.Shares.Owners.Length];
            int k = 0;

            // Example: Owners = [2, Max, 5, 2, Max]. The counts are {2: 2, 5: 1}, so after sorting
            // the owned part of the order is [0, 3, 2]. The second loop then appends 1 and 4,
            // which gives [0, 3, 2, 1, 4].
            for (int i = 0; i < grow.Count; i++)
            {
                for (int j = 0; j < order.Length; j++)
                {
                    if (grow[i].Item == Company.Shares.Owners[j])
                    {
                        order[k++] = j;
                    }
                }
            }
            // Unowned shares (marked by ushort.MaxValue) go after every owned share, so the free
            // slices always close the pie; k ends equal to the share count, so every index is
            // filled once.
            for (int i = 0; i < order.Length; i++)
            {
                if (Company.Shares.Owners[i] == ushort.MaxValue)
                {
                    order[k++] = i;
                }
            }

            return order;
        }

        /// <summary>
        /// Builds the shares section. A tinted back panel and a grid hold the title, the owned
        /// count and the manage button. On the right side, one radial slice button per share
        /// follows the order from GetSharesInOrder. Construct calls this once, and Update calls it
        /// again whenever info changes or a month passes.
        /// </summary>
        void GetShares()
        {
            // Construct and Update both check for bankruptcy before calling this. The guard makes
            // sure no pie is ever built for a bankrupt company.
            if (Company.Bankrupt)
                return;

            // The section is five button heights tall. Every slice button is a square whose side
            // is this height, read back as shares_cc.Size_local.Y, so the whole pie fits the
            // section's height.
            var shares_cc = new ControlCollection(new ContentRectangle(0, 0, 0, MainData.Size_button * 5, 1));
            shares_cc.horizontal_alignment = HorizontalAlignment.Stretch;
            shares_cc.Margin_local = new FloatSpace(MainData.Margin_content);
            AddControl(shares_cc, "shares");

            Panel back = new Panel(ContentRectangle.Stretched, MainData.Panel_company_back_bottom);
            back.Margin_local = new FloatSpace(-MainData.Margin_content + MainData.Margin_content_items + 2, 0);
            // The back panel takes this company's secondary colour, while the slices take the
            // colours of their owners.
            back.Color = Company.Color_secondary;
            back.use_multi_texture = true;

            shares_cc.Transfer(back);

            // One column and five weighted rows: the title goes in row 0, the owned count in row
            // 1, and the manage button spans rows 3 and 4.
            JALVOTRO.UI.Control.Grid shares = new JALVOTRO.UI.Control.Grid(ContentRectangle.Stretched, 1, 5, SizeType.Weight);
            shares_cc.Transfer(shares);

            Label title = LabelPresets.GetBold(Localization.GetCompany("company_shares"), Scene.Engine);
            title.Margin_local = new FloatSpace(MainData.Margin_content);
            title.Opacity = 0.85f;
            shares.Transfer(title, 0, 0, 1, 1);

            // The player's owned fraction is turned into a count of shares times
            // Shares_buy_amount, then shown out of the total. For example, 0.3 of 10 shares with
            // an amount of 1000 shows 3000 out of 10000.
            Label num = LabelPresets.GetDefault(StrConversions.OutOf(Company.Shares.GetOwnedBy(Scene.Session.GetPlayer()) * Company.Shares.Owners.Length * MainData.Defaults.Shares_buy_amount, (float)(Company.Shares.Owners.Length * MainData.Defaults.Shares_buy_amount)), Scene.Engine);
            num.Margin_local = new FloatSpace(MainData.Margin_content);
            shares.Transfer(num, 0, 1, 1, 1);


            // Read once here. The manage button's closures and the slice checks below use this
            // same reference for the rest of this build.
            Company player = Scene.Session.GetPlayer();
            if (Company != player)
            {
                var manage = ButtonPresets.TextBlack(ContentRectangle.Stretched, Localization.GetCompany("manage_company"), Scene.Engine);
                // The right margin is the pie's width plus the content margin, which keeps the
                // manage button clear of the right-aligned pie.
                manage.Control.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Size_button / 2, shares_cc.Size_local.Y + MainData.Margin_content, MainData.Size_button / 2);
                shares.Transfer(manage.Control, 0, 3, 1, 2);

                // Managing needs more than 60% ownership. The initial state uses the same
                // threshold as the per-frame check below, but without the cheat override, so under
                // cheats the button is enabled from the next update on.
                if (Company.Shares.GetOwnedBy(player) <= 0.6)
                {
                    manage.Control.Enabled = false;
                }
                manage.Control.OnUpdate += () =>
                {
                    manage.Control.Enabled = player.Cheats || Company.Shares.GetOwnedBy(player) > 0.6;
                };

                // The manage options open as a tooltip attached below the button, built fresh on
                // each press.
                manage.Control.OnButtonPress += () =>
                {
                    OpenCompanyManageOptions(manage.Control);
                };
            }

            int[] order = GetSharesInOrder();
            for (int i = 0; i < order.Length; i++)
            {
                // id is the share's index in Owners, while i is the slice's position in the pie.
                // Colours and actions use id. The arc and the lock test use i.
                int id = order[i];

                // Slice i covers the fraction [i/n, (i+1)/n) of the circle, where i is the
                // position in the sorted order and not the share id. For example, with 10 shares
                // slice 3 covers 0.3 to 0.4.
                float from = i / (float)Company.Shares.Owners.Length;
                float to = (i + 1f) / (float)Company.Shares.Owners.Length;
                // Angle at the middle of the slice, turned by 0.75 of a full circle so the label
                // sits on the same start point the radial graphics use. For example, slice 0 of 10
                // gives (0.05 + 0.75) * 2π ≈ 5.03 rad.
                float angle = ((to - from) / 2 + from + 0.75f) * MathHelper.Pi * 2;

                // Two separate graphics with the same arc are made, one for the normal state and
                // one for the hover state.
                RadialButtonGraphics graph = new RadialButtonGraphics((JALVOTRO.Engine.GamePanel)MainData.Panel_settings_white, 32, from, to);
                RadialButtonGraphics graph_hover = new RadialButtonGraphics((JALVOTRO.Engine.GamePanel)MainData.Panel_settings_white, 32, from, to);

                var button = ButtonPresets.GetRadial(new ContentRectangle(0, 0, shares_cc.Size_local.Y, shares_cc.Size_local.Y, 1), graph, graph_hover, Scene.Engine, out var cc);
                button.horizontal_alignment = HorizontalAlignment.Right;
                button.vertical_alignment = VerticalAlignment.Bottom;

                // Every slice button has the same square bounds, so collision is handed to
                // RadialButtonGraphics.Collides and only the slice's own arc responds.
                button.collides = RadialButtonGraphics.Collides;

                shares_cc.Transfer(button);
                cc[0].Color = Color.Black * 0.25f;

                // Hovering without moving first clears any nested tooltips still open on the UI,
                // then builds a new shares tooltip. Ui can be null while the button is not
                // attached.
                button.OnMouseStillTime += () =>
                {
                    button.Ui?.ClearNestedTooltipsControls();
                    GetSharesTooltip(button);
                };

                // A third arc uses the company back texture. It is placed inside the button and
                // tinted below with the owner's secondary colour when the share is owned.
                RadialButtonGraphics graph_back = new RadialButtonGraphics((JALVOTRO.Engine.GamePanel)MainData.Panel_company_back_bottom, 32, from, to);
                Image image = new Image(ContentRectangle.Stretched, graph_back);

                cc.Transfer(image);

                Label label = LabelPresets.GetDefault("+", Scene.Engine);
                label.horizontal_alignment = HorizontalAlignment.Center;
                label.Zoom_local = 1.2f;

                cc.Transfer(label);
                // Puts the "+" or owner icon 30% of the pie height out from the centre, along the
                // slice's middle angle.
                var loc = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * shares_cc.Size_local.Y * 0.3f;
                label.Location_local = loc;

                // The cases are checked in this order: owned share, unowned share under cheats,
                // unowned share that is locked, and unowned share that is free.
                if (Company.Shares.Owners[id] < ushort.MaxValue)
                {
                    // The owner's main colour mixed 15% toward black, with the back arc in the
                    // owner's secondary colour.
                    button.Color = Color.Lerp(Scene.Session.Companies[Company.Shares.Owners[id]].Color_main, Color.Black, 0.15f);
                    image.Color = Scene.Session.Companies[Company.Shares.Owners[id]].Color_secondary;
                    // The "+" is replaced by a markup tag built from the owner's ID.
                    label.Text = $"<!cc_{Company.Shares.Owners[id]}>";

                    // player is the owner -> sell
                    if (Company.Shares.Owners[id] == player.ID)
                    {
                        button.OnButtonPress += () =>
                        {
                            SellShares();
                        };
                    }
                    else if (Company.Shares.AllAreOwned() || player.Cheats)
                    {
                        button.OnButtonPress += () =>
                        {
                            BuyShares(id);
                        };
                    }
                    else
                    {
                        button.OnButtonPress += () =>
                        {
                            SharesAreBought();
                        };
                    }
                }
                else if (Scene.Session.GetPlayer().Cheats)
                {
                    button.Color = Color.Lerp(LabelPresets.Color_cheat, Color.Black, 0.25f);
                    button.OnButtonPress += () =>
                    {
                        BuyShares(id);
                    };
                }
                else if (Company != Scene.Session.GetPlayer() && i > Company.Shares.Unlocked_for_all || Company == Scene.Session.GetPlayer() && i > Company.Shares.Unlocked)
                {
                    // locked shares
                    button.Color = Color.Lerp(LabelPresets.Color_negative, Color.Black, 0.25f);
                    button.Opacity = 0.5f;
                    label.Text = "<!cicon_lock>";
                    button.OnButtonPress += () =>
                    {
                        SharesAreLocked();
                    };
                }
                else
                {
                    // free shares to buy
                    button.Color = Color.Lerp(LabelPresets.Color_positive, Color.Black, 0.25f);
                    button.OnButtonPress += () =>
                    {
                        BuyShares(id);
                    };
                }
            }

            // When one company holds every share, a full-circle button is laid over all the
            // slices. It captures clicks and shows the "owned" notice instead of the per-slice
            // actions. Cheat mode skips this overlay so single slices stay clickable.
            if (!player.Cheats && Company.Shares.AllAreOwnedBySingleCompany())
            {
                // The hover arc runs from 0 to 1, so it covers the whole circle. No normal graphic
                // is given, so the overlay only shows while hovered.
                RadialButtonGraphics graph_hover = new RadialButtonGraphics((JALVOTRO.Engine.GamePanel)MainData.Panel_settings_white, 32, 0, 1);

                var button = ButtonPresets.GetRadial(new ContentRectangle(0, 0, shares_cc.Size_local.Y, shares_cc.Size_local.Y, 1), null, graph_hover, Scene.Engine, out var cc);
                button.horizontal_alignment = HorizontalAlignment.Right;
                button.vertical_alignment = VerticalAlignment.Bottom;

                button.collides = RadialButtonGraphics.Collides;

                shares_cc.Transfer(button);
                cc[0].Color = Color.Black * 0.25f;

                button.OnMouseStillTime += () =>
                {
                    GetSharesTooltip(button);
                };

                button.OnButtonPress += SharesAreOwned;
            }
        }

        /// <summary>
        /// Builds the manage tooltip: a dividends slider, the CEO task button, merge, and
        /// liquidate. The dividend value lives in a local that the slider getter, the setter and
        /// the update closure all share. It starts from the company's current dividends and is
        /// compared back against them.
        /// </summary>
        void OpenCompanyManageOptions(IControl parent)
        {
            var tooltip = TooltipPreset.Get(Localization.GetCompany("manage_company"), Scene.Engine, true);
            // requires_collision is turned off on this tooltip, unlike the hover tooltips built
            // elsewhere in this class.
            tooltip.requires_collision = false;

            decimal dividends = Company.Shares.GetDividends();
            // The slider works in whole percent from 0 to 100, while dividends are kept as a
            // decimal fraction. For example, a value of 35 is stored as 0.35M.
            tooltip.AddSlider(Localization.GetCompany("dividends"), () => (long)(dividends * 100), (long val) => dividends = val / 100M, 0, 100, (long val) => StrConversions.Percent(val / 100f));

            tooltip.AddSeparator();

            // The task button's label is reassigned every frame from GetCompanyTask, because
            // toggling the task changes Company.AI.
            ButtonItem company_task_button = tooltip.AddButton(GetCompanyTask(), ChangeCompanyTask, GetTaskTooltip);

            tooltip.AddSeparator();
            ButtonItem merge_button = tooltip.AddGreenButton(Localization.GetCompany("company_merge"), MergeCompany, GetMergeTooltip);

            tooltip.AddSeparator();
            ButtonItem liquidate_button = tooltip.AddCloseButton(Localization.GetCompany("company_liquidate"), LiquidateCompany, GetLiquidateTooltip);

            tooltip.OnUpdate += () =>
            {
                // Task, merge and liquidate are enabled only for the owner, or for anyone while
                // cheats are on. This is checked again every frame because ownership can change
                // while the tooltip is open.
                if (Scene.Session.GetPlayer().Cheats || Company.IsOwner(Scene.Session.GetPlayer(), Scene))
                {
                    company_task_button.Control.Enabled = true;
                    merge_button.Control.Enabled = true;
                    liquidate_button.Control.Enabled = true;
                }
                else
                {
                    company_task_button.Control.Enabled = false;
                    merge_button.Control.Enabled = false;
                    liquidate_button.Control.Enabled = false;
                }

                company_task_button.Label.Text = GetCompanyTask();

                // Dividends are committed only while the mouse is held down, and only when the
                // slider value differs from the stored one. This avoids sending a command on every
                // frame the tooltip is open.
                if (tooltip.Main_control.Ui != null && tooltip.Main_control.Ui.Mouse.State == JALVOTRO.UI.MouseState.Holding)
                {
                    if (dividends != Company.Shares.GetDividends())
                    {
                        // The percent is sent as a whole number, the reverse of the slider setter.
                        // For example, 0.35M is sent as 35.
                        Scene.Session.Commands.Add(new CommandDividends(Company.ID, Company.ID, (long)(dividends * 100)));
                    }
                }
            };

            // The tooltip is attached under the manage button that opened it.
            tooltip.AddToControlBellow(parent);
        }

        void ChangeCompanyTask()
        {
            // The AI toggle is queued before the hub-manager edits. The edit commands pass the
            // current Company.AI state as read here, before the queued toggle runs.
            Scene.Session.Commands.Add(CommandSandbox.ToggleAI(Company.ID));
            // Hubs are reached by index from 0 to Company.Hubs - 1. Only hubs that have a manager
            // get an edit command.
            for (int i = 0; i < Company.Hubs; i++)
            {
                Hub hub = Company.GetHub(i);
                if (hub.Manager != null)
                {
                    // runs AI on hub manager changes
                    Scene.Session.Commands.Add(new CommandEditHubManager(Company.ID, hub.City, 0, Company.AI != null));
                }
            }
        }

        /// <summary>
        /// No AI means the sustain task, and an AI means the expand task. The text is the CEO role
        /// label, an arrow icon tag, and the task name.
        /// </summary>
        string GetCompanyTask()
        {
            return Localization.GetCompany("ceo_role") + " <!cicon_right> " + (Company.AI == null ? Localization.GetCompany("sustain_company") : Localization.GetCompany("expand_company"));
        }

        /// <summary>
        /// Shows both task options with their descriptions, whichever one is active now.
        /// </summary>
        void GetTaskTooltip(IControl parent)
        {
            var tooltip = TooltipPreset.Get(Localization.GetCompany("ceo_role"), Scene.Engine);
            tooltip.AddBoldLabel(Localization.GetCompany("expand_company"));
            tooltip.AddDescription(Localization.GetInfo("expand_company"));
            tooltip.AddSeparator();
            tooltip.AddBoldLabel(Localization.GetCompany("sustain_company"));
            tooltip.AddDescription(Localization.GetInfo("sustain_company"));

            tooltip.AddToControlAuto(parent);
        }

        /// <summary>
        /// After confirming, this queues a buyout from the player with the last flag false, which
        /// is the same command that DoBuyout sends.
        /// </summary>
        void MergeCompany()
        {
            ConfirmUI.Get(Localization.GetCompany("company_merge"),
                Localization.GetInfo("company_merge"), () => { }, () =>
                {
                    Scene.Session.Commands.Add(new CommandBuyout(Scene.Session.Player, Company.ID, false));
                }, Scene.Engine);
        }

        void GetMergeTooltip(IControl parent)
        {
            var tooltip = TooltipPreset.Get(Localization.GetCompany("company_merge"), Scene.Engine);
            tooltip.AddDescription(Localization.GetInfo("company_merge"));
            tooltip.AddToControlAuto(parent);
        }

        /// <summary>
        /// Sends the same CommandBuyout as merge, but with the flag true. The dialog's price is the
        /// value minus loan minus infrastructure value. For example, 1,000,000 - 200,000 - 300,000
        /// gives 500,000.
        /// </summary>
        void LiquidateCompany()
        {
            ConfirmUI.Get(Localization.GetCompany("company_liquidate"),
                Localization.GetInfo("company_liquidate"), () => { }, () =>
                {
                    Scene.Session.Commands.Add(new CommandBuyout(Scene.Session.Player, Company.ID, true));
                }, Scene.Engine, price: Company.GetValue(Scene) - Company.Loan - Company.Value_infrastructure);
        }

        /// <summary>
        /// The top line is the net figure from LiquidateCompany. The indented lines break it down,
        /// with loan and infrastructure shown as negatives so the parts add up to the top line.
        /// </summary>
        void GetLiquidateTooltip(IControl parent)
        {
            var tooltip = TooltipPreset.Get(Localization.GetCompany("company_liquidate"), Scene.Engine);
            tooltip.AddDescription(Localization.GetInfo("company_liquidate"));
            tooltip.AddPrice(() => Company.GetValue(Scene) - Company.Loan - Company.Value_infrastructure, Scene.currency, Localization.GetCompany("company_value"), indent: 0);
            tooltip.AddPrice(() => Company.GetValue(Scene), Scene.currency, Localization.GetCompany("company"), indent: 1);
            tooltip.AddPrice(() => -Company.Loan, Scene.currency, Localization.GetGeneral("loan"), indent: 1);
            tooltip.AddPrice(() => -Company.Value_infrastructure, Scene.currency, Localization.GetInfrastructure("infrastructure"), indent: 1);

            tooltip.AddToControlAuto(parent);
        }

        /// <summary>
        /// Lists total dividends, each outside holder's dividend share, the per-share amount and
        /// the price. Buy and sell lines are added only when the rules below allow.
        /// </summary>
        void GetSharesTooltip(IControl parent)
        {
            var tooltip = TooltipPreset.Get(Localization.GetCompany("company_shares"), Scene.Engine);
            // The tooltip is given a live getter for the player's wealth, not a fixed number.
            tooltip.player_wealth = () => Scene.Session.GetPlayer().Wealth;
            tooltip.AddDescription(Localization.GetInfo("company_shares"));

            tooltip.AddSeparator();

            // Compares the total dividends with the company's dividend setting, as out-of-percent
            // text.
            tooltip.AddStatsLine(Localization.GetCompany("dividends"), StrConversions.OutOfPercent(Company.Shares.GetDividendsTotal(), (float)Company.Shares.GetDividends()));

            GrowArray<ItemCount<ushort>> grow = new GrowArray<ItemCount<ushort>>(8);

            for (int i = 0; i < Company.Shares.Owners.Length; i++)
            {
                // The company's own holdings are left out of the dividend list, so only outside
                // holders are shown.
                if (Company.Shares.Owners[i] < ushort.MaxValue && Company.Shares.Owners[i] != Company.ID)
                {
                    int p = grow.Find(c => c.Item == Company.Shares.Owners[i]);

                    if (p == -1)
                    {
                        grow.Add(new ItemCount<ushort>(Company.Shares.Owners[i], 1));
                    }
                    else
                    {
                        grow[p].count++;
                    }
                }
            }

            grow.Sort((a, b) => a.count > b.count);

            // Holders come in descending order of share count. _company is declared inside the
            // loop body, so each closure keeps its own company, not the last one.
            for (int i = 0; i < grow.Count; i++)
            {
                Company _company = Scene.Session.Companies[grow[i].Item];

                tooltip.AddStatsLine(_company.GetName(), () => StrConversions.Percent((float)Company.Shares.GetDividends(_company)), i % 2 == 0);
            }

            tooltip.AddSeparator();
            // Shares_buy_amount is the amount counted per share, the same factor used in the owned
            // count on the panel.
            tooltip.AddStatsLine(Localization.GetGeneral("amount"), StrConversions.CleanNumber(MainData.Defaults.Shares_buy_amount));
            tooltip.AddStatsLine(Localization.GetGeneral("price"), () => StrConversions.GetBalance(Company.Shares.GetSingleSharePrice(Scene, true), Scene.currency, false));

            // Buy and sell prices are hidden in cheat mode. They are also hidden when a single
            // company holds all shares, unless the player is the owner.
            if (!Scene.Session.GetPlayer().Cheats)
            {
                if (!Company.Shares.AllAreOwnedBySingleCompany() || Company.IsOwner(Scene.Session.GetPlayer(), Scene))
                {
                    tooltip.AddPrice(() => Company.Shares.GetSharePrice(Scene, true), Scene.currency);
                    tooltip.AddPrice(() => -Company.Shares.GetShareSellPrice(Scene, true), Scene.currency, Localization.GetGeneral("cost_sell"));
                }
            }

            tooltip.AddToControlAuto(parent);
        }


        /// <summary>
        /// prefer is the share index of the clicked slice. It is cast to ushort for the command, so
        /// the buy targets that slice. The flag true marks a buy, and SellShares sends false.
        /// </summary>
        void BuyShares(int prefer)
        {
            IXVIRO.GameWorld.Company _player = Scene.Session.GetPlayer();
            // Cheat mode buys at once, with no confirmation and no wealth check.
            if (_player.Cheats)
            {
                MainData.Sound_buy.Play();
                Scene.Session.Commands.Add(new CommandBuyShares(_player.ID, Company.ID, true, (ushort)prefer));
                return;
            }

            ConfirmUI.Get(Localization.GetCompany("buy_shares"), Localization.GetInfo("company_shares"), () => { }, () =>
            {
                // Wealth is checked again at the moment of confirming, since it may have dropped
                // since the dialog opened.
                if (Scene.Session.GetPlayer().Wealth >= Company.Shares.GetSharePrice(Scene, true))
                {
                    MainData.Sound_buy.Play();
                    Scene.Session.Commands.Add(new CommandBuyShares(_player.ID, Company.ID, true, (ushort)prefer));
                }
                else
                {
                    MainData.Sound_error.Play();
                }
            }, Scene.Engine, agree: Localization.GetCompany("buy_shares"), price: Company.Shares.GetSharePrice(Scene, true));
        }

        /// <summary>
        /// Selling has no wealth check. It passes 0 as the share index, while buying passes the
        /// clicked slice.
        /// </summary>
        void SellShares()
        {
            ConfirmUI.Get(Localization.GetCompany("sell_shares"), Localization.GetInfo("company_shares"), () => { }, () =>
            {
                MainData.Sound_sell.Play();
                Scene.Session.Commands.Add(new CommandBuyShares(Scene.Session.Player, Company.ID, false, 0));
            }, Scene.Engine, agree: Localization.GetCompany("sell_shares"), price: Company.Shares.GetShareSellPrice(Scene, true));
        }

        /// <summary>
        /// These three methods show notice-only dialogs under the locked_shares title, with no
        /// validator and an empty callback. Only the body text differs: owned by one company,
        /// bought, or locked.
        /// </summary>
        void SharesAreOwned()
        {
            ConfirmUI.Get(Localization.GetCompany("locked_shares"), Localization.GetInfo("company_owned"),
                null, () => { }, Scene.Engine);
        }

        void SharesAreBought()
        {
            ConfirmUI.Get(Localization.GetCompany("locked_shares"), Localization.GetInfo("bought_shares"),
                null, () => { }, Scene.Engine);
        }

        void SharesAreLocked()
        {
            ConfirmUI.Get(Localization.GetCompany("locked_shares"), Localization.GetInfo("locked_shares"),
                null, () => { }, Scene.Engine);
        }

        void PopulateAIDebugInfo()
        {
        }

        /// <summary>
        /// Read-only presentation: two weighted columns in one row. The first column is fixed to
        /// two button heights plus spacing and holds both logo layers. The second column holds the
        /// name.
        /// </summary>
        void GetOtherPresentation()
        {
            var pres = new JALVOTRO.UI.Control.Grid(new ContentRectangle(0, 0, 0, MainData.Size_button * 2 + MainData.Margin_content_items, 1),
                2, 1, SizeType.Weight);
            pres.horizontal_alignment = HorizontalAlignment.Stretch;
            pres.Margin_local = new FloatSpace(MainData.Margin_content);
            AddControl(pres, "pres");
            pres.SetColumn(0, SizeType.Pixels, MainData.Size_button * 2 + MainData.Margin_content_items);

            Panel back = new Panel(ContentRectangle.Stretched, MainData.Panel_company_back);
            back.Margin_local = new FloatSpace(-MainData.Margin_content + MainData.Margin_content_items + 2, MainData.Size_button + MainData.Margin_content_items, -MainData.Margin_content + MainData.Margin_content_items + 2, 0);
            back.Color = Company.Color_main;
            back.use_multi_texture = true;
            // The back panel covers only the last row, under the logo and name.
            pres.Transfer(back, 0, pres.Rows_count - 1, pres.Columns_count, 1);

            // Company.Info.Logo indexes both logo arrays, so the back and front layers always come
            // from the same logo. The back layer is tinted secondary and the front layer main.
            logo_back = new Image(MainData.Logos_back[Company.Info.Logo]);
            logo_back.horizontal_alignment = HorizontalAlignment.Center;
            logo_back.vertical_alignment = VerticalAlignment.Center;
            logo_back.Color = Company.Color_secondary;
            logo_back.Zoom_local = 0.6f;

            pres.Transfer(logo_back, 0, 0, 1, 1);

            logo_front = new Image(MainData.Logos_front[Company.Info.Logo]);
            logo_front.horizontal_alignment = HorizontalAlignment.Center;
            logo_front.vertical_alignment = VerticalAlignment.Center;
            logo_front.Color = Company.Color_main;
            logo_front.Zoom_local = 0.6f;

            pres.Transfer(logo_front, 0, 0, 1, 1);

            Label name = LabelPresets.GetBold(Company.Info.Name, Scene.Engine);
            name.Margin_local = new FloatSpace(MainData.Margin_content);
            pres.Transfer(name, 1, 0, 1, 1);

            // Bankrupt companies still get this presentation, and it is the only section Construct
            // adds for them apart from the header.
            if (Company.Bankrupt)
            {
                name.Color = LabelPresets.Color_negative;
                name.Text += $"<!brk>{Localization.GetCompany("bankrupt")}";
            }
        }

        /// <summary>
        /// Editable presentation: four columns and three rows. Column 0 is fixed for the logo,
        /// column 1 is one button wide for the colour buttons, column 2 is a thin gap, and column 3
        /// is weighted for the rename and logo buttons. Row 1 is a thin gap between the two button
        /// rows.
        /// </summary>
        void GetPresentation()
        {
            var pres = new JALVOTRO.UI.Control.Grid(
                new ContentRectangle(0, 0, 0, MainData.Size_button * 2 + MainData.Margin_content_items, 1),
                4, 3, SizeType.Weight);
            pres.horizontal_alignment = HorizontalAlignment.Stretch;
            pres.Margin_local = new FloatSpace(MainData.Margin_content);
            AddControl(pres, "pres");
            pres.SetColumn(0, SizeType.Pixels, MainData.Size_button * 2 + MainData.Margin_content_items);
            pres.SetColumn(1, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Size_button);
            pres.SetColumn(2, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Margin_content_items);
            pres.SetRow(1, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Margin_content_items);

            Panel back = new Panel(ContentRectangle.Stretched, MainData.Panel_company_back);
            back.Margin_local = new FloatSpace(-MainData.Margin_content + MainData.Margin_content_items + 2, 0);
            back.Color = Company.Color_main;
            back.use_multi_texture = true;
            // Background spans only the bottom row, beneath the colour and rename buttons.
            pres.Transfer(back, 0, pres.Rows_count - 1, pres.Columns_count, 1);

            logo_back = new Image(MainData.Logos_back[Company.Info.Logo]);
            logo_back.horizontal_alignment = HorizontalAlignment.Center;
            logo_back.vertical_alignment = VerticalAlignment.Center;
            logo_back.Color = Company.Color_secondary;
            logo_back.Zoom_local = 0.6f;

            // Both logo layers span every row in column 0.
            pres.Transfer(logo_back, 0, 0, 1, pres.Rows_count);

            logo_front = new Image(MainData.Logos_front[Company.Info.Logo]);
            logo_front.horizontal_alignment = HorizontalAlignment.Center;
            logo_front.vertical_alignment = VerticalAlignment.Center;
            logo_front.Color = Company.Color_main;
            logo_front.Zoom_local = 0.6f;

            pres.Transfer(logo_front, 0, 0, 1, pres.Rows_count);

            logo_back.Mouse_visible = true;
            logo_back.OnMouseStillTime += () =>
            {
                GetLogoTooltip(logo_back);
            };

            // Both colour buttons use the same ship icon, tinted with the colour that button
            // edits, so the swatches show the current colours.
            var primary_col = ButtonPresets.IconBlack(ContentRectangle.Stretched, MainData.Icon_ship_a, Scene.Engine);
            primary_col.Icon.Color = Company.Color_main;
            pres.Transfer(primary_col.Control, 1, 0);
            primary_col.Control.OnButtonPress += ChangeMainColor;
            primary_col.Control.OnMouseStillTime += () => GetPrimaryTooltip(primary_col.Control);

            var secondary_col = ButtonPresets.IconBlack(ContentRectangle.Stretched, MainData.Icon_ship_a, Scene.Engine);
            secondary_col.Icon.Color = Company.Color_secondary;
            pres.Transfer(secondary_col.Control, 1, 2);
            secondary_col.Control.OnButtonPress += ChangeSecondaryColor;
            secondary_col.Control.OnMouseStillTime += () => GetSecondaryTooltip(secondary_col.Control);

            var rename = ButtonPresets.TextBlack(ContentRectangle.Stretched, Localization.GetGeneral("rename"), Scene.Engine);
            rename.Control.OnButtonPress += Rename;
            pres.Transfer(rename.Control, 3, 0);

            var logo = ButtonPresets.TextBlack(ContentRectangle.Stretched, Localization.GetCompany("change_logo"), Scene.Engine);
            logo.Control.OnButtonPress += ChangeLogo;
            pres.Transfer(logo.Control, 3, 2);
        }

        void GetLogoTooltip(IControl parent)
        {
            var tooltip = TooltipPreset.Get(Localization.GetCompany("company_logo"), Scene.Engine);
            tooltip.AddToControlAbove(parent);
        }

        void GetPrimaryTooltip(IControl parent)
        {
            var tooltip = TooltipPreset.Get(Localization.GetCompany("primary_color"), Scene.Engine);
            tooltip.AddToControlAbove(parent);
        }

        void GetSecondaryTooltip(IControl parent)
        {
            var tooltip = TooltipPreset.Get(Localization.GetCompany("secondary_color"), Scene.Engine);
            tooltip.AddToControlAbove(parent);
        }

        /// <summary>
        /// The parameterless overload opens the picker. It passes the Color overload as the
        /// callback that receives the chosen colour.
        /// </summary>
        void ChangeMainColor()
        {
            ColorPickerUI.Open(Main_control, Company.Color_main, ChangeMainColor, Scene.Engine);
        }

        void ChangeMainColor(Color color)
        {
            // The other colour is read from Company when the pick is applied, so the command
            // always carries both colours.
            Scene.Session.Commands.Add(new CommandChangeInfo(Company.ID, color, Company.Color_secondary));
        }

        void ChangeSecondaryColor()
        {
            ColorPickerUI.Open(Main_control, Company.Color_secondary, ChangeSecondaryColor, Scene.Engine);
        }

        void ChangeSecondaryColor(Color color)
        {
            Scene.Session.Commands.Add(new CommandChangeInfo(Company.ID, Company.Color_main, color));
        }

        void Rename()
        {
            // The confirm dialog opens with the current name as its text, uses NameIsValid to
            // check input, and sends the result to Rename(string).
            ConfirmUI.Get(Localization.GetCompany("rename"), Company.Info.Name,
                NameIsValid, () => { }, Rename, Scene.Engine, agree: Localization.GetGeneral("rename"));
        }

        bool NameIsValid(string name)
        {
            // Rejects names that are empty or made only of whitespace. A name that exactly matches
            // any company's current name is also rejected, including this company's own, so
            // renaming to the same name fails.
            if (name.Trim().Length == 0)
                return false;

            for (int i = 0; i < Scene.Session.Companies.Count; i++)
            {
                if (Scene.Session.Companies[i].Info.Name == name)
                    return false;
            }

            return true;
        }

        void Rename(string name)
        {
            Scene.Session.Commands.Add(new CommandChangeInfo(Company.ID, name));
        }

        void ChangeLogo()
        {
            // The logo picker gets the company's current colours from Company.Info, so the choices
            // show as they will look.
            LogoCollectionUI.Open(Main_control, ChangeLogo, Company.Info.Color_main, Company.Info.Color_secondary, Scene.Engine);
        }

        void ChangeLogo(int id)
        {
            Scene.Session.Commands.Add(new CommandChangeInfo(Company.ID, id));
        }

        /// <summary>
        /// Three rows: age in months, hub count and vehicle count. Each is read live through
        /// AddStats.
        /// </summary>
        void GetStats()
        {
            var stats = new JALVOTRO.UI.Control.Grid(new ContentRectangle(0, 0, 0, MainData.Size_button * 3, 1), 1, 3, SizeType.Weight);
            stats.horizontal_alignment = HorizontalAlignment.Stretch;
            stats.Margin_local = new FloatSpace(MainData.Margin_content, 0);

            AddControl(stats, "stats");

            AddStats(stats, 0, Localization.GetCompany("age_in_months"), () => StrConversions.CleanNumber(Company.Age));

            AddStats(stats, 1, Localization.GetCompany("hubs"), () => StrConversions.CleanNumber(Company.Hubs));

            AddStats(stats, 2, Localization.GetInfrastructure("vehicles"), () => StrConversions.CleanNumber(Company.Vehicles));
        }

        /// <summary>
        /// Instance shortcut that passes this panel's Scene to the static version.
        /// </summary>
        void AddStats(JALVOTRO.UI.Control.Grid grid, int row, string name, Func<string> value, bool strong = false, Func<Color> color = null)
        {
            AddStats(grid, row, name, value, Scene, strong, color);
        }

        /// <summary>
        /// Static, so other panels can build the same label-and-value rows in their own grids. The
        /// name and value labels share the same full-row cell, and the value is right-aligned on
        /// top of the name.
        /// </summary>
        public static void AddStats(JALVOTRO.UI.Control.Grid grid, int row, string name, Func<string> value, GameScene scene, bool strong = false, Func<Color> color = null)
        {
            // Odd rows get a faint grey band so alternating rows can be told apart.
            if (row % 2 == 1)
            {
                Image gray = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
                gray.Opacity = 0.1f;

                grid.Transfer(gray, 0, row, grid.Columns_count, 1);
            }

            Label name_lab = LabelPresets.GetDefault(name, scene.Engine);

            // Both branches set the same margin. Only non-strong rows dim the name to 75% opacity.
            if (strong)
            {
                name_lab.Margin_local = new FloatSpace(MainData.Margin_content);
            }
            else
            {
                name_lab.Margin_local = new FloatSpace(MainData.Margin_content);
                name_lab.Opacity = 0.75f;
            }

            grid.Transfer(name_lab, 0, row, grid.Columns_count, 1);

            // The value is read once when the label is built and again on every update, so the
            // text is never blank before the first tick.
            Label value_lab = LabelPresets.GetBold(value(), scene.Engine);
            value_lab.horizontal_alignment = HorizontalAlignment.Right;
            value_lab.Margin_local = new FloatSpace(MainData.Margin_content_items);

            grid.Transfer(value_lab, 0, row, grid.Columns_count, 1);

            value_lab.OnUpdate += () =>
            {
                value_lab.Text = value();
                if (color != null)
                    value_lab.Color = color();
            };
        }

        /// <summary>
        /// Finance section with one column and five rows: operating profit in row 0, company value
        /// in row 1, the value chart across rows 2 and 3, and the view-finances button in row 4.
        /// </summary>
        void GetFinances()
        {
            var grid = new JALVOTRO.UI.Control.Grid(new ContentRectangle(0, 0, 0, MainData.Size_button * 5, 1), 1, 5, SizeType.Weight);
            grid.horizontal_alignment = HorizontalAlignment.Stretch;
            grid.mouse_pass = false;

            AddControl(grid, "finances");

            var c = Scene.currency;

            // The colour is picked on every update: green for a balance of zero or more, red below
            // zero.
            AddStats(grid, 0, Localization.GetCompany("operating_profit"), () => StrConversions.GetBalance(Company.GetCurrentMonthBalance(), c), true, () => Company.GetCurrentMonthBalance() >= 0 ? LabelPresets.Color_positive : LabelPresets.Color_negative);

            AddStats(grid, 1, Localization.GetCompany("company_value"), () => StrConversions.GetBalance(Company.GetValue(Scene), c), true);


            // GetValue supplies every chart point by step, and UpdateGraphTooltip fills the
            // tooltip for the point under the mouse.
            var value = ChartLine.GetSingle(new GraphSettings(GetValue, 12, -1, 0, 2, 2) { update_tooltip = UpdateGraphTooltip }, fill: true, color: Company.GetGridColor());
            grid.Transfer(value, 0, 2, 1, 2);

            var button = ButtonPresets.TextBlackPulse(ContentRectangle.Stretched, Localization.GetCompany("view_finances"), Scene.Engine);
            grid.Transfer(button.Control, 0, 4, 1, 1);

            button.Control.OnButtonPress += OpenWealth;

            // Hovering anywhere on the grid without moving shows the general company value
            // tooltip.
            grid.OnMouseStillTime += () =>
            {
                GeneralTooltips.GetCompanyValue(Scene.Engine, Company).AddToControlAuto(grid);
            };
        }

        void UpdateGraphTooltip(TooltipPreset tooltip, GraphSettings settings, int id)
        {
            DateOffset date = new DateOffset(Scene.Session);
            // The hovered chart index is used directly as the month offset from the session's
            // current date.
            date.month_offset = id;
            // The header shows the hovered point's value, taken from the same getter that draws
            // the chart.
            tooltip.Header.Text = StrConversions.GetBalance(settings.get(id), Scene.currency);

            tooltip.AddStatsLine(Localization.GetGeneral("time_date"), date.ToString(), tag: "date");
            tooltip.AddSeparator("sep");
            // Profit and balance are read lazily for the same DateOffset, so both lines describe
            // the hovered month.
            tooltip.AddStatsLine(Localization.GetCompany("operating_profit"), () => StrConversions.GetBalance(Company.GetOperatingProfit(date), Scene.currency), tag: "pr");
            tooltip.AddStatsLine(Localization.GetGeneral("balance"), () => StrConversions.GetBalance(Company.Balance.Get(date), Scene.currency), tag: "eff");
        }

        /// <summary>
        /// A finances panel is opened only if one is not already selected for this company, so
        /// repeated clicks do not stack copies.
        /// </summary>
        void OpenWealth()
        {
            if (!Scene.Selection.IsSelectedWealth(Company))
            {
                Scene.Selection.AddUI(new WealthUI(Company, Scene));
            }
        }

        /// <summary>
        /// The chart step is the number of months back. Step 0 is the live value, and steps at or
        /// beyond the company's age return 0 because no history exists for them.
        /// </summary>
        long GetValue(int step)
        {
            if (step == 0)
                return Company.GetValue(Scene);
            else
            {
                if (step >= Company.Age)
                    return 0;

                return Company.Value.GetOffset(step);
            }
        }

        void GetBuyout()
        {
            if (!Scene.Session.GetPlayer().Cheats)
                return;

            // The button is built through the GreenOrCheat preset, which takes the whole Scene
            // rather than just the engine.
            var button_control = ButtonPresets.TextGreenOrCheat(new ContentRectangle(0, 0, 0, MainData.Size_button, 1), Localization.GetCompany("buyout"), Scene).Control;
            button_control.horizontal_alignment = HorizontalAlignment.Stretch;
            button_control.Margin_local = new FloatSpace(0, MainData.Margin_content, 0, 0);
            AddControl(button_control, "buyout");

            // A press goes through TryBuyout, which checks wealth before anything is queued.
            button_control.OnButtonPress += TryBuyout;

            button_control.OnMouseStillTime += () =>
            {
                GetBuyoutTooltip(button_control);
            };
        }

        void GetTakeControl()
        {
            if (!Scene.Session.GetPlayer().Cheats)
                return;

            // Shown only in cheat mode. A press queues the sandbox take-control command for this
            // company without asking for confirmation.
            var button_control = ButtonPresets.TextCheat(new ContentRectangle(0, 0, 0, MainData.Size_button, 1), Localization.GetCompany("take_control"), Scene.Engine).Control;
            button_control.horizontal_alignment = HorizontalAlignment.Stretch;
            button_control.Margin_local = new FloatSpace(0, MainData.Margin_content, 0, 0);
            AddControl(button_control, "control");

            button_control.OnButtonPress += () =>
            {
                Scene.Session.Commands.Add(CommandSandbox.TakeControl(Company.ID));
            };
        }
        void GetAIControl()
        {
            if (!Scene.Session.GetPlayer().Cheats)
            {
                return;
            }

            var button = ButtonPresets.TextCheat(new ContentRectangle(0, 0, 0, MainData.Size_button, 1), Localization.GetCompany(Company.AI == null ? "enable_ai" : "disable_ai"), Scene.Engine);
            button.Control.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Control.Margin_local = new FloatSpace(0, MainData.Margin_content, 0, 0);
            AddControl(button.Control, "control_ai");
            // The label is refreshed every frame from Company.AI, so it follows the state once the
            // queued toggle has been applied.
            button.Label.OnUpdate += () =>
            {
                button.Label.Text = Localization.GetCompany(Company.AI == null ? "enable_ai" : "disable_ai");
            };
            button.Control.OnButtonPress += () =>
            {
                Scene.Session.Commands.Add(CommandSandbox.ToggleAI(Company.ID));
            };
        }

        /// <summary>
        /// Buyout tooltip. In cheat mode it shows only the description. Otherwise it shows the
        /// cost, with value and loan lines indented beneath it.
        /// </summary>
        void GetBuyoutTooltip(IControl parent)
        {
            var tooltip = TooltipPreset.Get(Localization.GetCompany("buyout"), Scene.Engine);
            tooltip.AddDescription(Localization.GetInfo("buyout"));

            // In cheat mode only the description is shown, because buyout costs nothing there.
            if (Scene.Session.GetPlayer().Cheats)
            {
                tooltip.AddToControlAuto(parent);
                return;
            }

            tooltip.player_wealth += () =>
            {
                return Scene.Session.GetPlayer().Wealth;
            };
            tooltip.AddPrice(GetBuyoutCost, Scene.currency);
            tooltip.AddPrice(() => Company.GetValue(Scene), Scene.currency, $"<!cl:company_value:{Localization.GetCompany("company_value")}>", indent: 1);
            // Here the loan is listed as a positive amount, unlike the liquidate tooltip, where it
            // is negative.
            tooltip.AddPrice(() => Company.Loan, Scene.currency, Localization.GetGeneral("loan"), indent: 1);

            tooltip.AddToControlAuto(parent);
        }

        /// <summary>
        /// In cheat mode the wealth check is skipped. When wealth falls short, an error sound plays
        /// and a notice shows the missing cost. Otherwise the confirm dialog leads to DoBuyout.
        /// </summary>
        void TryBuyout()
        {
            Company player = Scene.Session.GetPlayer();
            long cost = GetBuyoutCost();

            if (player.Wealth < cost && !player.Cheats)
            {
                MainData.Sound_error.Play();
                ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null,
                    null, () => { }, Scene.Engine, price: cost);
            }
            else
            {
                ConfirmUI.Get(Localization.GetCompany("buyout_company").Replace
                    ("{company}", Company.GetName()),
                    Localization.GetInfo("buyout"), () => { },
                    DoBuyout, Scene.Engine, price: GetBuyoutCost());
            }
        }

        void DoBuyout()
        {
            MainData.Sound_buy.Play();
            Scene.Session.Commands.Add(new CommandBuyout(Scene.Session.Player, Company.ID, false));
            // The panel closes right after queuing the buyout, because the company is taken over
            // by the player.
            Scene.Selection.RemoveUI(Main_control);
        }

        /// <summary>
        /// Kept as a method so it can be passed as a price function to the tooltip and also called
        /// directly.
        /// </summary>
        long GetBuyoutCost()
        {
            return Company.GetBuyoutCost(Scene);
        }

        public void GetData(SavingStream stream)
        {
            // Only the company ID is saved; the whole panel is rebuilt from it on load.
            stream += Company.ID;
        }

        public void SetData(ReadingStream stream, GameScene scene)
        {
            // The company is restored from the saved ID by indexing the session's company list, so
            // IDs must match list positions when the game is loaded.
            Company = scene.Session.Companies[stream];
        }
    }
}
