/*
 * Builds a popup panel holding a scrollable grid of logo buttons, each drawn as a back image
 * tinted with the secondary color under a front image tinted with the main color. Open constructs
 * the panel and its content, then Attach hangs it off the parent control. Pressing a button hands
 * that logo's index to the on_select callback and closes the panel with its fade-out animation.
 */
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using PriraVio.Utility;
using System;
using Microsoft.Xna.Framework;

namespace IXVIRO.GameWorld;

public class LogoCollectionUI
{
    public const int Rows = 5;

    private IControl Main_control => main_panel;

    private GameEngine engine;
    private Panel main_panel;
    private ControlCollection content;
    private Action<int> on_select;

    private LogoCollectionUI(Action<int> on_select, Color main, Color secondary, GameEngine engine)
    {
        this.engine = engine;
        this.on_select = on_select;
        GetMainControl();
        GetContent(main, secondary);
    }
    public static void Open(IControl parent, Action<int> on_select, Color main, Color secondary, GameEngine engine)
    {
        LogoCollectionUI l = new LogoCollectionUI(on_select, main, secondary, engine);
        l.Attach(parent);
    }
    /// <summary>
    /// Nested controls already registered under the parent are removed before this panel is added,
    /// then the panel is placed by the parent and clamped inside the window.
    /// </summary>
    private void Attach(IControl parent)
    {
        parent.Ui.RemoveNestedControlsByParent(parent);
        parent.Ui.AddControl(Main_control);
        parent.Ui.AddNestedControl(Main_control, parent, false);
        ControlPlacement.MoveAutoControl(parent, Main_control);
        ControlPlacement.ClampToScreen(Main_control, engine.Window_control.GWidth, engine.Window_control.GHeight);
    }

    private void GetMainControl()
    {
        // Width fits five columns of double-size buttons plus a margin on each side; height fits
        // four rows, and further rows are reached through the vertical scroll.
        int size_x = MainData.Size_button * 5 * 2 + MainData.Margin_content_items * 2;
        int size_y = MainData.Size_button * 4 * 2 + MainData.Margin_content_items * 2;

        main_panel = new Panel(new ContentRectangle(0, 0, size_x, size_y, 1), MainData.Panel_general_back);
        main_panel.use_multi_texture = true;
        // Starts invisible; the open animation fades opacity to 1 and the close animation back to
        // 0, both over 0.2.
        main_panel.Opacity = 0;
        main_panel.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
        main_panel.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

        Panel main_content = new Panel(ContentRectangle.Stretched, MainData.Panel_general);
        main_content.Margin_local = new FloatSpace(MainData.Margin_content_items);
        main_content.use_multi_texture = true;
        main_panel.TransferContent(main_content);

        content = new ControlCollection(ContentRectangle.Zero);
        content.horizontal_alignment = HorizontalAlignment.Stretch;
        IControl scroll = ScrollPreset.GetVertical(ContentRectangle.Stretched, content, ContentPreset.GetScrollSettings());
        main_content.TransferContent(scroll);

        // The UI close hotkey, checked during a mouse press on the panel, also closes it.
        main_panel.OnMouseActionPress += () =>
        {
            if (Hotkeys.UIClosePressed())
                main_panel.CloseWithAnimation();
        };
    }
    /// <summary>
    /// Buttons go five per row: x = (i % 5) * size, and y grows by one size when a new row begins.
    /// Example: i = 7 gives x = 2 * size and y = size. Logos_front is read with the same index, so
    /// it needs at least as many entries as Logos_back.
    /// </summary>
    private void GetContent(Color main, Color secondary)
    {
        int y = 0;
        int size = MainData.Size_button * 2;

        for (int i = 0; i < MainData.Logos_back.Length; i++)
        {
            int x = (i % 5) * size;

            if (i > 0 && x == 0)
                y += size;

            Button button = ButtonPresets.GetBlack(new ContentRectangle(x, y, size, size, 1), engine, out ControlCollection collection);
            content.Transfer(button);

            Image back = new Image(MainData.Logos_back[i]);
            back.horizontal_alignment = HorizontalAlignment.Center;
            back.vertical_alignment = VerticalAlignment.Center;
            back.Color = secondary;
            back.Zoom_local = 0.6f;
            collection.Transfer(back);

            Image front = new Image(MainData.Logos_front[i]);
            front.horizontal_alignment = HorizontalAlignment.Center;
            front.vertical_alignment = VerticalAlignment.Center;
            front.Color = main;
            front.Zoom_local = 0.6f;
            collection.Transfer(front);

            // Each handler needs its own copy of the index, since the for variable is shared
            // across iterations and would hold its final value when a button is pressed.
            int _id = i;
            button.OnButtonPress += () =>
            {
                on_select(_id);
                main_panel.CloseWithAnimation();
            };
        }

        // Height y + size covers every row, giving the scroll view its full extent; width comes
        // from the stretch alignment.
        content.Size_local = new Vector2(0, y + size);
    }
}
