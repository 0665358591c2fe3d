/*
 * Builds a floating tooltip window from a bold header row, an optional content section and an
 * optional lower section of "tooltip" rows such as prices and value changes. Callers create one
 * with Get, fill it with the Add* methods and then call one of the AddToControl* methods. That
 * call attaches main_control to the UI handler, places it next to the anchor control, clamps it to
 * the screen and runs AutoSize, which stacks both sections under the header. Each frame, Update
 * fades windows that are not the last nested one, closes the window on the close hotkey and counts
 * down the lock timer. When that timer runs out, MarkLocked makes the window receive the mouse.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;

namespace IXVIRO.UI
{
    public class TooltipPreset
    {
        /// <summary>
        /// When true, Attach registers the window with ui.SetTooltip. When false, it is optionally
        /// nested, closes itself once its anchor closes, and is locked and given a close button at
        /// the first AutoSize that finds a running lock timer.
        /// </summary>
        public bool requires_collision;
        /// <summary>
        /// Only read when requires_collision is false; decides whether Attach calls
        /// ui.AddNestedControl.
        /// </summary>
        public bool add_nested;
        /// <summary>
        /// Passed to AddNestedControl, once as given and once negated, so the two arguments are
        /// always opposite.
        /// </summary>
        public bool close_other;
        /// <summary>
        /// Used only by top-level AddPrice rows: a price above this value is colored negative.
        /// While it is null, those rows keep the positive color.
        /// </summary>
        public Func<long> player_wealth;
        private GameEngine engine;
        /// <summary>
        /// Root of the window: shadow, background panel, header, then the content and tooltip
        /// sections are all transferred into it.
        /// </summary>
        private ControlCollection main_control;
        private ControlCollection Header_collection;
        /// <summary>
        /// Rows of the upper section, in display order. A row's string tag makes it replaceable and
        /// removable, and null tags are allowed.
        /// </summary>
        private GrowArray<NamedControl> content;
        /// <summary>
        /// Rows of the lower section, handled the same way as content but laid out by
        /// ConstructTooltips.
        /// </summary>
        private GrowArray<NamedControl> tooltips;
        /// <summary>
        /// Seconds left before the window locks. Zero or less means no lock countdown. The can_lock
        /// paths set it to 1, and MarkLocked resets it to 0.
        /// </summary>
        private float timer;
        /// <summary>
        /// Header pie whose progress and opacity show Min(1, 1 - timer). For example, timer 0.25
        /// gives 0.75.
        /// </summary>
        private UIPie timer_pie;
        private Button close;
        /// <summary>
        /// Created on the first AutoSize that has content rows and reused after that. It is closed
        /// and nulled when the content list becomes empty.
        /// </summary>
        private Panel content_panel;
        private ControlContainer tooltip_panel;
        /// <summary>
        /// The bold header label. AutoSize reads its text width to set the minimum window width.
        /// </summary>
        public Label Header { get; private set; }
        public IControl Main_control
        {
            get { return main_control; }
        }
        public GameEngine Engine
        {
            get { return engine; }
        }
        /// <summary>
        /// Invoked at the start of every Update, before the UI checks, so subscribers run even
        /// while the window is detached.
        /// </summary>
        public ControlEvent OnUpdate;

        /// <summary>
        /// Sets the flag defaults. GetMainControl then builds the header and sets the initial width
        /// to the larger of min_width and the header text plus its margins. can_lock starts the
        /// one-second lock countdown.
        /// </summary>
        protected TooltipPreset(string header, GameEngine engine, int min_width = 0, bool can_lock = false, ISpriteUI icon = null, float icon_zoom = 1)
        {
            requires_collision = true;
            this.engine = engine;
            add_nested = true;
            close_other = true;
            if (can_lock)
            {
                timer = 1;
            }
            GetMainControl(header, min_width, icon, icon_zoom);
            content = new GrowArray<NamedControl>(1);
            tooltips = new GrowArray<NamedControl>(1);
        }
        /// <summary>
        /// Factory with no minimum width; the window is only as wide as its header and rows need.
        /// </summary>
        public static TooltipPreset Get(string header, GameEngine engine, bool can_lock = false, ISpriteUI icon = null, float icon_zoom = 1)
        {
            return new TooltipPreset(header, engine, 0, can_lock, icon, icon_zoom);
        }
        public void SetCanLock()
        {
            timer = 1;
        }
        /// <summary>
        /// Only empties the list. The visible rows are rebuilt on the next AutoSize, for example
        /// through UpdateContent.
        /// </summary>
        public void ClearContent()
        {
            content.Clear();
        }
        public void ClearTooltips()
        {
            tooltips.Clear();
        }
        /// <summary>
        /// The row's size is fixed here from the label's text size plus the margins on both sides.
        /// With text 80×20, Margin_content 8 and Margin_content_items 4, the row is 96×28. A true
        /// result from FontExtraDraw.AddLinks turns on the lock countdown.
        /// </summary>
        public IControl AddBoldLabel(string text, string tag = null, bool center = false, Color? color = null)
        {
            ControlCollection panel = new ControlCollection(ContentRectangle.Zero);
            panel.horizontal_alignment = HorizontalAlignment.Stretch;
            Label label = LabelPresets.GetBold(text, engine);
            if (color != null)
            {
                label.Color = color.Value;
            }
            if (center)
            {
                label.horizontal_alignment = HorizontalAlignment.Center;
            }
            label.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
            panel.Transfer(label);
            TrySetCanLock(FontExtraDraw.AddLinks(label, panel, engine));
            Vector2 size = label.GetSizeText;
            panel.Size_local = new Vector2(size.X + MainData.Margin_content * 2, size.Y + MainData.Margin_content_items * 2);
            AddContent(panel, tag);
            return panel;
        }
        /// <summary>
        /// Wraps the fixed stat in a lambda that always returns it, so the row is handled like a
        /// live one.
        /// </summary>
        public Label AddStatsLine(string text, string stat, bool alt = false, int indent = 0, string tag = null)
        {
            return AddStatsLine(text, () => { return stat; }, alt, indent, tag);
        }
        /// <summary>
        /// Left label with the name, indented by Margin_content × (indent + 1), and a right-aligned
        /// value label that calls get again on every update. The row width uses the first value's
        /// text plus four Margin_content, so later longer values do not resize the row. Returns the
        /// value label so callers can restyle it.
        /// </summary>
        public Label AddStatsLine(string text, Func<string> get, bool alt = false, int indent = 0, string tag = null)
        {
            ControlCollection panel = new ControlCollection(ContentRectangle.Zero);
            panel.horizontal_alignment = HorizontalAlignment.Stretch;
            // alt puts a half-transparent background image behind the row, for example to tell
            // apart lines that sit next to each other.
            if (alt)
            {
                Image image = new Image(ContentRectangle.Stretched, MainData.Panel_tooltip_a);
                image.Opacity = 0.5f;
                panel.Transfer(image);
            }
            Label label = LabelPresets.GetDefault(text, engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content * (indent + 1), MainData.Margin_content_items);
            panel.Transfer(label);
            TrySetCanLock(FontExtraDraw.AddLinks(label, panel, engine));
            Label right = LabelPresets.GetDefault(get(), engine, LabelPresets.Color_stats);
            right.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
            right.horizontal_alignment = HorizontalAlignment.Right;
            panel.Transfer(right);
            TrySetCanLock(FontExtraDraw.AddLinks(right, panel, engine));
            right.OnUpdate += delegate { right.Text = get(); };

            Vector2 size = label.GetSizeText;
            Vector2 size2 = right.GetSizeText;
            panel.Size_local = new Vector2(size.X + size2.X + MainData.Margin_content * 4, size.Y + MainData.Margin_content_items * 2);
            AddContent(panel, tag);
            return right;
        }
        public ButtonItem AddButton(string text, System.Action action, Action<IControl> tooltip = null, string tag = null)
        {
            // The width of 100 is only a start: the control is stretched horizontally, so it takes
            // the width of the content column.
            ButtonItem button = ButtonPresets.TextGeneral(new ContentRectangle(0, 0, 100, MainData.Size_button), text, engine);
            button.Control.Margin_local = new FloatSpace(MainData.Margin_content, 0);
            button.Control.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Control.OnButtonPress += action;
            if (tooltip != null)
            {
                // The callback gets the button control, so it can anchor a nested tooltip on it,
                // as AddSlider does.
                button.Control.OnMouseStillTime += delegate { tooltip(button.Control); };
            }
            AddContent(button.Control, tag);
            return button;
        }
        public ButtonItem AddGreenButton(string text, System.Action action, Action<IControl> tooltip = null, string tag = null)
        {
            ButtonItem button = ButtonPresets.TextGreen(new ContentRectangle(0, 0, 100, MainData.Size_button), text, engine);
            button.Control.Margin_local = new FloatSpace(MainData.Margin_content, 0);
            button.Control.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Control.OnButtonPress += action;
            if (tooltip != null)
            {
                button.Control.OnMouseStillTime += delegate { tooltip(button.Control); };
            }
            AddContent(button.Control, tag);
            return button;
        }
        public ButtonItem AddCloseButton(string text, System.Action action, Action<IControl> tooltip = null, string tag = null)
        {
            ButtonItem button = ButtonPresets.TextClose(new ContentRectangle(0, 0, 100, MainData.Size_button), text, engine);
            button.Control.Margin_local = new FloatSpace(MainData.Margin_content, 0);
            button.Control.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Control.OnButtonPress += action;
            if (tooltip != null)
            {
                button.Control.OnMouseStillTime += delegate { tooltip(button.Control); };
            }
            AddContent(button.Control, tag);
            return button;
        }
        /// <summary>
        /// A two-row weighted grid: the top cell holds the name on the left and the current value
        /// on the right, and the bottom cell holds the slider. The value text is get_value(get()),
        /// refreshed on every grid update.
        /// </summary>
        public IControl AddSlider(string text, Func<long> get, Action<long> set, long min, long max, Func<long, string> get_value, string tooltip = null, string tag = null)
        {
            Grid grid = new Grid(new ContentRectangle(0, 0, 500, MainData.Size_button * 2 + MainData.Margin_content_items), 1, 2, SizeType.Weight);
            grid.horizontal_alignment = HorizontalAlignment.Stretch;
            Label t_label = LabelPresets.GetDefault(text, engine);
            t_label.Margin_local = new FloatSpace(MainData.Margin_content);
            grid.Transfer(t_label, 0, 0, 1, 1);
            // t_label is reused for the value label, and the update closure below reads the
            // variable, so it always refreshes this value label and not the name.
            t_label = LabelPresets.GetBold(get_value(get()), engine, LabelPresets.Color_stats);
            t_label.horizontal_alignment = HorizontalAlignment.Right;
            t_label.Margin_local = new FloatSpace(MainData.Margin_content);
            grid.Transfer(t_label, 0, 0, 1, 1);
            grid.OnUpdate += delegate { t_label.Text = get_value(get()); };
            IControl s = SliderPresets.GetHorizontal(min, max, get, set, engine);
            grid.Transfer(s, 0, 1, 1, 1);
            if (tooltip != null)
            {
                // mouse_pass is turned off only when a hover text exists. Each hover builds a new
                // TooltipPreset with the slider name as header and places it with
                // AddToControlAuto.
                grid.mouse_pass = false;
                grid.OnMouseStillTime += delegate
                {
                    TooltipPreset t = TooltipPreset.Get(text, engine);
                    t.AddDescription(tooltip);
                    t.AddToControlAuto(grid);
                };
            }
            AddContent(grid, tag);
            return grid;
        }
        /// <summary>
        /// The text wraps at MainData.Width_long_text. The panel is sized from the absolute text
        /// size plus the total margin width and height. Returns the inner LongText, not the row
        /// panel that is stored in content.
        /// </summary>
        public IControl AddDescription(string text, string tag = null)
        {
            ControlCollection panel = new ControlCollection(ContentRectangle.Zero);
            panel.horizontal_alignment = HorizontalAlignment.Stretch;
            LongText label = LabelPresets.GetText(text, engine, MainData.Width_long_text);
            label.horizontal_alignment = HorizontalAlignment.Stretch;
            label.vertical_alignment = VerticalAlignment.Center;
            label.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
            panel.Transfer(label);
            TrySetCanLock(FontExtraDraw.AddLinks(label, panel, engine));
            Vector2 size = label.GetSizeTextAbs;
            panel.Size_local = new Vector2(size.X + label.Margin_local.Width, size.Y + label.Margin_local.Height);
            AddContent(panel, tag);
            return label;
        }
        public void AddSeparator(string tag = null)
        {
            // A strip Margin_content tall, stretched to the section width, with
            // Margin_content_items above it.
            Image separator = new Image(new ContentRectangle(0, 0, 0, MainData.Margin_content), MainData.Panel_tooltip_separator);
            separator.Margin_local = new FloatSpace(0, MainData.Margin_content_items, 0, 0);
            separator.horizontal_alignment = HorizontalAlignment.Stretch;
            AddContent(separator, tag);
        }
        /// <summary>
        /// Same strip as AddSeparator, but added to the lower tooltip section.
        /// </summary>
        public void AddTooltipSeparator(string tag = null)
        {
            Image separator = new Image(new ContentRectangle(0, 0, 0, MainData.Margin_content), MainData.Panel_tooltip_separator);
            separator.Margin_local = new FloatSpace(0, MainData.Margin_content_items, 0, 0);
            separator.horizontal_alignment = HorizontalAlignment.Stretch;
            AddTooltip(separator, tag);
        }
        /// <summary>
        /// Wraps the fixed price in a lambda that always returns it.
        /// </summary>
        public IControl AddPrice(long price, CurrencyEntity entity, string name = null, int indent = 0, string tag = null)
        {
            return AddPrice(() => { return price; }, entity, name, indent, tag);
        }
        /// <summary>
        /// Goes into the lower tooltip section. The background gradient darkens less with depth:
        /// 0.4 black at indent 0 and 0.2 at indent 1. Indent 0 uses bold text and, on each update,
        /// colors the amount negative when it exceeds player_wealth and positive otherwise. Deeper
        /// rows keep Color_main.
        /// </summary>
        public IControl AddPrice(Func<long> get, CurrencyEntity entity, string name = null, int indent = 0, string tag = null)
        {
            ControlCollection panel = new ControlCollection(ContentRectangle.Zero);
            panel.horizontal_alignment = HorizontalAlignment.Stretch;
            Image side = new Image(ContentRectangle.Stretched, MainData.Panel_gradient_right);
            side.Color = Color.Black * 0.4f * (1f / (indent + 1));
            panel.Transfer(side);
            name = name ?? Localization.GetGeneral("price");
            Label label;
            if (indent == 0)
            {
                label = LabelPresets.GetBold(name, engine);
            }
            else
            {
                label = LabelPresets.GetDefault(name, engine);
            }
            label.horizontal_alignment = HorizontalAlignment.Left;
            label.Margin_local = new FloatSpace(MainData.Margin_content * (indent + 1), MainData.Margin_content_items);
            panel.Transfer(label);
            TrySetCanLock(FontExtraDraw.AddLinks(label, panel, engine));
            Label price;
            if (indent == 0)
            {
                price = LabelPresets.GetBold(StrConversions.GetBalance(get(), entity), engine);
            }
            else
            {
                price = LabelPresets.GetDefault(StrConversions.GetBalance(get(), entity), engine);
            }
            price.horizontal_alignment = HorizontalAlignment.Right;
            price.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
            // This is the color until the first update; for indent 0 the update then picks
            // positive or negative.
            price.Color = LabelPresets.Color_main;
            panel.Transfer(price);
            price.OnUpdate += delegate
            {
                long value = get();
                price.Text = StrConversions.GetBalance(value, entity);
                if (indent == 0)
                {
                    if (player_wealth != null && value > player_wealth())
                    {
                        price.Color = LabelPresets.Color_negative;
                    }
                    else
                    {
                        price.Color = LabelPresets.Color_positive;
                    }
                }
            };
            Vector2 size = label.GetSizeText;
            Vector2 size2 = price.GetSizeText;
            // The extra indent × Margin_content makes room for the larger left margin. For indent
            // 2 the width is both text widths plus 6 Margin_content.
            panel.Size_local = new Vector2(size.X + size2.X + MainData.Margin_content * (4 + indent), size.Y + MainData.Margin_content_items * 2);
            AddTooltip(panel, tag);
            return panel;
        }
        public IControl AddPricePercentage(float price, string name = null, int indent = 0, string tag = null)
        {
            return AddPricePercentage(() => { return price; }, name, indent, tag);
        }
        /// <summary>
        /// Like AddPrice, but shows StrConversions.PercentChange of the value. A value above zero
        /// is colored negative and zero or below positive, so an increase reads as a cost.
        /// </summary>
        public IControl AddPricePercentage(Func<float> get, string name = null, int indent = 0, string tag = null)
        {
            ControlCollection panel = new ControlCollection(ContentRectangle.Zero);
            panel.horizontal_alignment = HorizontalAlignment.Stretch;
            Image side = new Image(ContentRectangle.Stretched, MainData.Panel_gradient_right);
            side.Color = Color.Black * 0.4f * (1f / (indent + 1));
            panel.Transfer(side);
            name = name ?? Localization.GetGeneral("price");
            // The name label is always regular weight here; only the value turns bold at indent 0.
            Label label = LabelPresets.GetDefault(name, engine);
            label.horizontal_alignment = HorizontalAlignment.Left;
            label.Margin_local = new FloatSpace(MainData.Margin_content * (indent + 1), MainData.Margin_content_items);
            panel.Transfer(label);
            TrySetCanLock(FontExtraDraw.AddLinks(label, panel, engine));
            Label price;
            if (indent == 0)
            {
                price = LabelPresets.GetBold(StrConversions.PercentChange(get()), engine);
            }
            else
            {
                price = LabelPresets.GetDefault(StrConversions.PercentChange(get()), engine);
            }
            price.horizontal_alignment = HorizontalAlignment.Right;
            price.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
            price.Color = LabelPresets.Color_positive;
            panel.Transfer(price);
            price.OnUpdate += delegate
            {
                float value = get();
                price.Text = StrConversions.PercentChange(value);
                if (value > 0)
                {
                    price.Color = LabelPresets.Color_negative;
                }
                else
                {
                    price.Color = LabelPresets.Color_positive;
                }
            };
            Vector2 size = label.GetSizeText;
            Vector2 size2 = price.GetSizeText;
            panel.Size_local = new Vector2(size.X + size2.X + MainData.Margin_content * (4 + indent), size.Y + MainData.Margin_content_items * 2);
            AddTooltip(panel, tag);
            return panel;
        }
        public IControl AddPriceChange(long from, long to, CurrencyEntity entity, string name, int indent = 0, string tag = null)
        {
            // Formats both amounts with the currency's balance format, then shows them as one
            // change line.
            return AddChange(name, StrConversions.GetBalance(from, entity), StrConversions.GetBalance(to, entity), indent, tag);
        }
        public IControl AddChange(string text, string from, string to, int indent = 0, string tag = null)
        {
            // Both strings are captured once, so the line shows "from", the "<!cicon_right>"
            // marker, then "to", and never changes.
            return AddTooltipStatsLine(text, () => { return from + " <!cicon_right> " + to; }, indent, tag);
        }
        public IControl AddTooltipStatsLine(string text, string value, int indent = 0, string tag = null)
        {
            return AddTooltipStatsLine(text, () => { return value; }, indent, tag);
        }
        /// <summary>
        /// Unlike AddStatsLine, get is called only once here: the right label is not refreshed
        /// later, and only the left label gets link handling. The row goes into the lower tooltip
        /// section.
        /// </summary>
        public IControl AddTooltipStatsLine(string text, Func<string> get, int indent = 0, string tag = null)
        {
            ControlCollection panel = new ControlCollection(ContentRectangle.Zero);
            panel.horizontal_alignment = HorizontalAlignment.Stretch;
            Image side = new Image(ContentRectangle.Stretched, MainData.Panel_gradient_right);
            side.Color = Color.Black * 0.4f * (1f / (indent + 1));
            panel.Transfer(side);
            Label label = LabelPresets.GetDefault(text, engine);
            label.horizontal_alignment = HorizontalAlignment.Left;
            label.Margin_local = new FloatSpace(MainData.Margin_content * (indent + 1), MainData.Margin_content_items);
            panel.Transfer(label);
            TrySetCanLock(FontExtraDraw.AddLinks(label, panel, engine));
            Label right = LabelPresets.GetDefault(get(), engine);
            right.horizontal_alignment = HorizontalAlignment.Right;
            right.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
            panel.Transfer(right);
            Vector2 size = label.GetSizeText;
            Vector2 size2 = right.GetSizeText;
            panel.Size_local = new Vector2(size.X + size2.X + MainData.Margin_content * (4 + indent), size.Y + MainData.Margin_content_items * 2);
            AddTooltip(panel, tag);
            return panel;
        }
        public void AddSpace()
        {
            AddSpace(MainData.Margin_content);
        }
        /// <summary>
        /// An empty container of the given height, used as a vertical gap in the content section.
        /// </summary>
        public void AddSpace(int size)
        {
            AddContent(new ControlContainer(new ContentRectangle(0, 0, 0, size)));
        }
        public void AddTooltipSpace()
        {
            AddTooltipSpace(MainData.Margin_content);
        }
        public void AddTooltipSpace(int size)
        {
            AddTooltip(new ControlContainer(new ContentRectangle(0, 0, 0, size)));
        }
        /// <summary>
        /// A null control is ignored, but can_lock still starts the countdown. A non-null tag
        /// replaces the first row with an equal tag in place and keeps its position; otherwise the
        /// row is appended. For example, adding "cost" twice leaves one "cost" row at its first
        /// position.
        /// </summary>
        public void AddContent(IControl control, string tag = null, bool can_lock = false)
        {
            if (can_lock)
            {
                timer = 1;
            }
            if (control != null)
            {
                if (tag != null)
                {
                    for (int i = 0; i < content.Count; i++)
                    {
                        if (content[i].Tag == tag)
                        {
                            content.Items[i] = new NamedControl(control, tag);
                            return;
                        }
                    }
                }
                content.Add(new NamedControl(control, tag));
            }
        }
        /// <summary>
        /// Removes only the first row whose tag matches. With a null tag, that is the first
        /// untagged row.
        /// </summary>
        public void RemoveContent(string tag)
        {
            for (int i = 0; i < content.Count; i++)
            {
                if (content[i].Tag == tag)
                {
                    content.RemoveAt(i);
                    return;
                }
            }
        }
        /// <summary>
        /// Same replace-or-append rule as AddContent, but null controls are not filtered out and
        /// there is no can_lock option.
        /// </summary>
        public void AddTooltip(IControl control, string tag = null)
        {
            if (tag != null)
            {
                for (int i = 0; i < tooltips.Count; i++)
                {
                    if (tooltips[i].Tag == tag)
                    {
                        tooltips[i] = new NamedControl(control, tag);
                        return;
                    }
                }
            }
            tooltips.Add(new NamedControl(control, tag));
        }
        public void RemoveTooltip(string tag)
        {
            for (int i = 0; i < tooltips.Count; i++)
            {
                if (tooltips[i].Tag == tag)
                {
                    tooltips.RemoveAt(i);
                    return;
                }
            }
        }
        public void AddToControlAutoVertical(IControl control)
        {
            AddToControlAutoVertical(control, control.Ui);
        }
        /// <summary>
        /// Compares the anchor's vertical center with half the UI height: anchors in the lower half
        /// get the window above, others below. On a 1080-high UI, an anchor centered at 700 gets
        /// the window above.
        /// </summary>
        public void AddToControlAutoVertical(IControl control, UIHandler ui)
        {
            if (ui == null)
            {
                return;
            }
            ContentRectangle rec = control.GetRectangleGlobal();
            if (rec.global.y + rec.global.height / 2 > ui.controls.Size.Y / 2)
            {
                AddToControlAbove(control, ui);
            }
            else
            {
                AddToControlBellow(control, ui);
            }
        }
        /// <summary>
        /// Uses the anchor's own UI handler. If the anchor has none yet, the chained overload
        /// returns without showing anything.
        /// </summary>
        public void AddToControlAuto(IControl control)
        {
            AddToControlAuto(control, control.Ui);
        }
        /// <summary>
        /// Horizontal counterpart of AddToControlAutoVertical: anchors right of the screen's middle
        /// get the window on their left, others on their right.
        /// </summary>
        public void AddToControlAuto(IControl control, UIHandler ui)
        {
            if (ui == null)
            {
                return;
            }
            ContentRectangle rec = control.GetRectangleGlobal();
            if (rec.global.x + rec.global.width / 2 > ui.controls.Size.X / 2)
            {
                AddToControlLeft(control, ui);
            }
            else
            {
                AddToControlRight(control, ui);
            }
        }
        public void AddToControlLeft(IControl control)
        {
            AddToControlLeft(control, control.Ui);
        }
        /// <summary>
        /// Attach first, so the window is in the UI and already sized by AutoSize before it is
        /// placed beside the anchor and clamped inside the UI area.
        /// </summary>
        public void AddToControlLeft(IControl control, UIHandler ui)
        {
            if (ui == null)
            {
                return;
            }
            Attach(control, ui);
            ControlPlacement.MoveLeftMiddleControl(control, main_control);
            ControlPlacement.ClampToScreen(main_control, (int)ui.controls.Size.X, (int)ui.controls.Size.Y);
        }
        public void AddToControlRight(IControl control)
        {
            AddToControlRight(control, control.Ui);
        }
        public void AddToControlRight(IControl control, UIHandler ui)
        {
            if (ui == null)
            {
                return;
            }
            Attach(control, ui);
            ControlPlacement.MoveRightMiddleControl(control, main_control);
            ControlPlacement.ClampToScreen(main_control, (int)ui.controls.Size.X, (int)ui.controls.Size.Y);
        }
        public void AddToControlAbove(IControl control)
        {
            AddToControlAbove(control, control.Ui);
        }
        public void AddToControlAbove(IControl control, UIHandler ui)
        {
            if (ui == null)
            {
                return;
            }
            Attach(control, ui);
            ControlPlacement.MoveAboveMiddleControl(control, main_control);
            ControlPlacement.ClampToScreen(main_control, (int)ui.controls.Size.X, (int)ui.controls.Size.Y);
        }
        public void AddToControlBellow(IControl control)
        {
            AddToControlBellow(control, control.Ui);
        }
        public void AddToControlBellow(IControl control, UIHandler ui)
        {
            if (ui == null)
            {
                return;
            }
            Attach(control, ui);
            ControlPlacement.MoveBellowMiddleControl(control, main_control);
            ControlPlacement.ClampToScreen(main_control, (int)ui.controls.Size.X, (int)ui.controls.Size.Y);
        }
        /// <summary>
        /// Call this after adding, replacing or removing rows on a window that is already shown,
        /// because the Add* and Remove* methods only change the lists.
        /// </summary>
        public void UpdateContent()
        {
            AutoSize();
        }
        /// <summary>
        /// main_control is added to the UI before AutoSize on purpose: both Construct methods
        /// return early while main_control.Ui is null, and they need the UI height to cap the
        /// section heights.
        /// </summary>
        private void Attach(IControl control, UIHandler ui)
        {
            if (ui == null)
            {
                return;
            }
            ui.AddControl(main_control);
            if (requires_collision)
            {
                ui.SetTooltip(main_control, control, true);
            }
            else
            {
                if (add_nested)
                {
                    ui.AddNestedControl(main_control, control, true, close_other, false, null, !close_other);
                }
                // Without collision tracking, the window watches its anchor each frame and closes
                // with animation as soon as the anchor has left the UI or is closing. A window
                // that is already closing is left alone.
                main_control.OnUpdate += delegate
                {
                    if (main_control.Ui != null && !main_control.Closing)
                    {
                        if (control.Ui == null || control.Closing)
                        {
                            main_control.CloseWithAnimation();
                        }
                    }
                };
            }
            AutoSize();
        }
        /// <summary>
        /// Width starts from the current size, rounded, and is at least the header text plus two
        /// Margin_content. Height starts at the header height, and each present section adds its
        /// own height below the previous one. An empty list closes and drops that section's panel.
        /// </summary>
        private void AutoSize(bool check_for_long_text = true)
        {
            int width = (int)(main_control.Size_local.X + 0.5f);
            width = (int)Math.Max(width, Header.GetSizeText.X + MainData.Margin_content * 2);
            int old = width;
            int height = MainData.Tooltip_header;
            if (content.Count > 0)
            {
                ConstructContent(ref height);
                width = (int)Math.Max(width, content_panel.Size_local_total.X);
            }
            else if (content_panel != null)
            {
                content_panel.CloseWithAnimation();
                content_panel = null;
            }
            if (tooltips.Count > 0)
            {
                ConstructTooltips(ref height);
                width = (int)Math.Max(width, tooltip_panel.Size_local.X);
            }
            else if (tooltip_panel != null)
            {
                tooltip_panel.CloseWithAnimation();
                tooltip_panel = null;
            }
            // If the content is wider than the long-text width plus margins, every LongText row is
            // widened to fill it and the layout runs again once. Passing false stops a second
            // widening round.
            if (check_for_long_text && width - MainData.Margin_content * 2 > MainData.Width_long_text)
            {
                bool changed = false;
                for (int i = 0; i < content.Count; i++)
                {
                    // Only entries whose stored control is itself a LongText match. AddDescription
                    // stores a panel around its LongText, so its rows are not changed here.
                    if (content[i].Control is LongText)
                    {
                        ((LongText)content[i].Control).Desired_width = width - MainData.Margin_content * 2;
                        changed = true;
                    }
                }
                if (changed)
                {
                    AutoSize(false);
                    return;
                }
            }
            // Treats growth of exactly one pixel as no growth. With old 200 and content 201, the
            // window stays 200 wide. That pixel comes from the +1 rounding in the Construct
            // methods.
            if (width - 1 == old)
            {
                width = old;
            }
            main_control.Size_local = new Vector2(width, height);
            for (int i = 0; i < content.Count; i++)
            {
                if (content[i].Control is LongText)
                {
                    ((LongText)content[i].Control).Desired_width = width - MainData.Margin_content * 2 - 1;
                }
            }
            // Nothing more to do without a lock countdown. Because MarkLocked sets timer to 0, the
            // lock block below does not run again once the window is locked.
            if (timer <= 0)
            {
                return;
            }
            timer_pie = new UIPie(MainData.Panel_round_button_small);
            timer_pie.horizontal_alignment = HorizontalAlignment.Right;
            timer_pie.vertical_alignment = VerticalAlignment.Top;
            timer_pie.Color = Color.Black;
            timer_pie.ZoomFit(MainData.Font_default.Get(engine).Size + MainData.Margin_content_items);
            timer_pie.Margin_local = new FloatSpace(MainData.Margin_content_items) / timer_pie.Zoom_local / 2;
            Header_collection.Transfer(timer_pie);
            timer_pie.OnUpdate += delegate { timer_pie.Opacity = timer_pie.Progress = Min(1, 1 - timer); };
            // Windows that don't need collision are locked at once: the pie closes straight away
            // and a close button takes its place in the header.
            if (!requires_collision)
            {
                MarkLocked();
                timer_pie.CloseWithAnimation();

                close = ButtonPresets.IconClose(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_close, engine).Control;
                close.horizontal_alignment = HorizontalAlignment.Right;
                close.vertical_alignment = VerticalAlignment.Center;
                close.Margin_local = new FloatSpace(MainData.Margin_content_items);
                Header_collection.Transfer(close);
                close.OnMouseStillTime += delegate { GeneralTooltips.AttachCloseAbove(close, engine); };
                close.OnButtonPress += delegate
                {
                    main_control.CloseWithAnimation();
                };
            }
        }
        /// <summary>
        /// Float minimum used by the pie update.
        /// </summary>
        private float Min(float a, float b)
        {
            return a < b ? a : b;
        }
        /// <summary>
        /// Reuses content_panel and clears its old children, then places each row at a running y
        /// that starts at Margin_content. max_width rounds each row width up by one pixel. When the
        /// UI is known, the section is capped at 60% of the UI height, and anything taller goes
        /// into a vertical scroller.
        /// </summary>
        private void ConstructContent(ref int total_height)
        {
            if (content_panel == null)
            {
                content_panel = new Panel(ContentRectangle.Zero, MainData.Panel_tooltip_b);
                content_panel.Margin_local = new FloatSpace(MainData.Margin_content_items, 0, MainData.Margin_content_items, MainData.Margin_content_items);
                content_panel.use_multi_texture = true;
                content_panel.horizontal_alignment = HorizontalAlignment.Stretch;
                main_control.Transfer(content_panel);
            }
            else
            {
                content_panel.CloseContent();
            }
            content_panel.Location_local = new Vector2(0, total_height);
            ControlCollection panel = new ControlCollection(ContentRectangle.Stretched);
            int height = MainData.Margin_content;
            int max_width = 0;
            for (int i = 0; i < content.Count; i++)
            {
                content[i].Control.Location_local = new Vector2(content[i].Control.Location_local.X, height);
                panel.Transfer(content[i].Control);
                height += (int)(content[i].Control.Size_local_total.Y + 0.5f);
                max_width = Math.Max(max_width, (int)(content[i].Control.Size_local_total.X + 1));
                if (i < content.Count - 1)
                {
                    // Control.Tag is the control's own numeric tag, not the string key. Rows whose
                    // tag is below -1 get no gap after them.
                    if (content[i].Control.Tag >= -1)
                    {
                        height += MainData.Margin_content_items;
                    }
                }
                else
                {
                    height += MainData.Margin_content + MainData.Margin_content_items;
                }
            }
            // Without a UI the rows are placed but the panel keeps its old size, and total_height
            // stays unchanged.
            if (main_control.Ui == null)
            {
                return;
            }
            float max_height = main_control.Ui.controls.Size_local.Y * 0.6f;
            // Example: a UI 1000 high caps the section at 600. Rows that add up to 750 give a
            // 600-high panel that scrolls over a 750-high inner panel.
            if (height > max_height)
            {
                ScrollSettings set = new ScrollSettings();
                set.scroll_step = 50;
                set.margin_ends = MainData.Margin_content;
                content_panel.Size_local = new Vector2(max_width, max_height);
                panel.vertical_alignment = VerticalAlignment.Top;
                panel.Size_local = new Vector2(max_width, height);
                IControl scroll = ScrollPreset.GetVertical(ContentRectangle.Stretched, panel, ContentPreset.GetScrollSettings());
                scroll.horizontal_alignment = HorizontalAlignment.Stretch;
                content_panel.TransferContent(scroll);
            }
            else
            {
                content_panel.Size_local = new Vector2(max_width, height);
                content_panel.TransferContent(panel);
            }
            total_height += (int)(content_panel.Size_local_total.Y + 0.5f);
        }
        /// <summary>
        /// Lower-section counterpart of ConstructContent, with a cap of 30% of the UI height.
        /// Spacing starts at Margin_content_items. Every row, including the last, is followed by
        /// Margin_content_items, unless its control's numeric Tag is below -1.
        /// </summary>
        private void ConstructTooltips(ref int total_height)
        {
            if (tooltip_panel == null)
            {
                tooltip_panel = new ControlContainer(ContentRectangle.Zero);
                tooltip_panel.horizontal_alignment = HorizontalAlignment.Stretch;
                tooltip_panel.Color = Color.White * 0.5f;
                main_control.Transfer(tooltip_panel);
            }
            tooltip_panel.Location_local = new Vector2(0, total_height);
            ControlCollection panel = new ControlCollection(ContentRectangle.Stretched);
            if (main_control.Ui == null)
            {
                return;
            }
            int height = MainData.Margin_content_items;
            float max_height = main_control.Ui.controls.Size_local.Y * 0.3f;
            int max_width = 0;
            for (int i = 0; i < tooltips.Count; i++)
            {
                tooltips[i].Control.Location_local = new Vector2(tooltips[i].Control.Location_local.X, height);
                panel.Transfer(tooltips[i].Control);
                height += (int)(tooltips[i].Control.Size_local_total.Y + 0.5f);
                max_width = Math.Max(max_width, (int)(tooltips[i].Control.Size_local_total.X + 1));
                if (tooltips.Count != i - 1)
                {
                    if (tooltips[i].Control.Tag < -1)
                    {
                        continue;
                    }
                }
                height += MainData.Margin_content_items;
            }
            if (height > max_height)
            {
                ScrollSettings set = new ScrollSettings();
                set.scroll_step = 50;
                set.margin_ends = MainData.Margin_content;
                tooltip_panel.Size_local = new Vector2(max_width, max_height);
                panel.vertical_alignment = VerticalAlignment.Top;
                panel.Size_local = new Vector2(max_width, height);
                IControl scroll = ScrollPreset.GetVertical(ContentRectangle.Stretched, panel, ContentPreset.GetScrollSettings());
                scroll.horizontal_alignment = HorizontalAlignment.Stretch;
                tooltip_panel.TransferContent(scroll);
            }
            else
            {
                tooltip_panel.Size_local = new Vector2(max_width, height);
                tooltip_panel.TransferContent(panel);
            }
            total_height += (int)(tooltip_panel.Size_local_total.Y + 0.5f);
        }
        /// <summary>
        /// Runs once per frame of main_control, hooked in GetMainControl.
        /// </summary>
        private void Update()
        {
            OnUpdate.Invoke();
            if (main_control.Ui == null)
            {
                return;
            }
            Point m_pos = main_control.Ui.Mouse.Position;
            if (Hotkeys.UIClosePressed())
            {
                // The close hotkey only closes the window when the mouse is inside it. Clearing
                // OnUpdate first stops this method and the anchor watcher from running during the
                // close animation.
                if (main_control.GetRectangleGlobal().CollisionRectangle.Intersects(m_pos.X, m_pos.Y))
                {
                    main_control.OnUpdate.Clear();
                    main_control.CloseWithAnimation();
                    return;
                }
            }
            if (main_control.Ui.Last_nested == main_control)
            {
                main_control.Opacity = 1;
            }
            else
            {
                // Older nested windows fade by depth, with pos = Nested_count - ID and opacity (5
                // - pos) / 4 floored at 0. For example, pos 2 gives 0.75 and pos 5 or more gives
                // 0.
                int pos = main_control.Ui.GetNestedControlID(main_control);
                if (pos >= 0)
                {
                    pos = main_control.Ui.Nested_count - pos;
                    main_control.Opacity = Math.Max((5 - pos) / 4f, 0);
                }
            }
            if (timer > 0)
            {
                // Right mouse button, Alt, a right trigger above 0.5, or turning off the tooltip
                // delay setting each skip the countdown. Otherwise the countdown drops by
                // engine.Metrics.Delta / 1000 per update.
                if (main_control.Ui.Mouse.Button == MouseButton.Right || ((GameEngine.Last != null && (GameEngine.Last.Keys.Alt || GameEngine.Last.Keys.Game_pad.Trigger_right.current > 0.5f)) || !Main.Settings.tooltip_delay))
                {
                    timer = 0;
                }
                else
                {
                    timer -= engine.Metrics.Delta / 1000f;
                }
                // A left click also locks early. MarkLocked sets timer to 0, so this runs only
                // once.
                if (timer <= 0 || engine.Mouse.left == KeyState.Pressed)
                {
                    MarkLocked();
                }
            }
        }
        /// <summary>
        /// Makes the window take mouse input, which it doesn't before locking. It also adds a
        /// tinted overlay whose -2 margin reaches two pixels past the window edge, and moves it to
        /// the bottom of main_control's children.
        /// </summary>
        private void MarkLocked()
        {
            main_control.Mouse_visible = true;
            timer = 0;
            Image empty = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
            empty.Color = LabelPresets.Color_main * 0.25f;
            empty.Margin_local = new FloatSpace(-2);
            main_control.Transfer(empty);
            main_control.MoveToBottom(empty);
        }
        /// <summary>
        /// The build order sets the layer order: blur shadow, background panel, then the header
        /// strip of height Tooltip_header. The window uses absolute positioning and ignores the
        /// mouse until it is locked.
        /// </summary>
        private void GetMainControl(string header, int width, ISpriteUI icon = null, float icon_zoom = 1)
        {
            main_control = new ControlCollection(ContentRectangle.Zero);
            main_control.Margin_local = new FloatSpace(MainData.Margin_content_items);
            main_control.Absolute_position = true;
            main_control.Mouse_visible = false;
            main_control.OnUpdate += Update;
            Image shadow = new Image(ContentRectangle.Stretched, MainData.Panel_blur_shadow);
            main_control.Transfer(shadow);
            Panel panel = new Panel(ContentRectangle.Stretched, MainData.Panel_tooltip_a);
            panel.use_multi_texture = true;
            main_control.Transfer(panel);
            Header_collection = new ControlCollection(new ContentRectangle(0, 0, 0, MainData.Tooltip_header));
            Header_collection.horizontal_alignment = HorizontalAlignment.Stretch;
            main_control.Transfer(Header_collection);
            Label head = LabelPresets.GetBold(header, engine);
            this.Header = head;
            Header_collection.Transfer(head);
            // With an icon, the header text is moved right by the icon's scaled width, and the
            // width must fit icon plus text. For text 120 wide and Margin_content 8, that is 136
            // plus the icon, unless width is already larger.
            if (icon != null)
            {
                Image image = new Image(icon);
                image.vertical_alignment = VerticalAlignment.Center;
                image.ZoomFit(MainData.Tooltip_header - MainData.Margin_content_items * 2);
                image.Margin_local = new FloatSpace(MainData.Margin_content_items);
                image.Zoom_local *= icon_zoom;
                Header_collection.Transfer(image);
                float image_width = image.Size_local_total.X * image.Zoom_local;
                head.Location_local = new Vector2(image_width, 0);
                width = (int)Math.Max(width, (head.GetSizeText.X + MainData.Margin_content * 2 + image_width));
            }
            else
            {
                head.Margin_local = new FloatSpace(MainData.Margin_content);
                width = (int)Math.Max(width, (head.GetSizeText.X + MainData.Margin_content * 2));
            }
            main_control.Size_local = new Vector2(width, MainData.Tooltip_header);
        }
        /// <summary>
        /// Routes the bool result of FontExtraDraw.AddLinks: only true starts the lock countdown,
        /// and false leaves the timer unchanged.
        /// </summary>
        private void TrySetCanLock(bool can_lock)
        {
            if (can_lock)
            {
                SetCanLock();
            }
        }
    }
}
