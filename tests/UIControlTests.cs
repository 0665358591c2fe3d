using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using Microsoft.Xna.Framework;
using PriraVio.Utility;
using ButtonState = Microsoft.Xna.Framework.Input.ButtonState;
using XnaMouseState = Microsoft.Xna.Framework.Input.MouseState;

namespace Tests;

/// <summary>
/// The engine's Grid layout and Button input. No GraphicsDevice is needed: the UIHandler is built
/// without one, so nothing is drawn and its size stays zero.
/// </summary>
public class UIControlTests
{
    // Hotkeys.Load, run by other tests in this process, wires the game's keys into the engine's
    // navigation; these tests drive the engine alone.
    public UIControlTests() =>
        UINavigation.Select = UINavigation.Back = UINavigation.Left = UINavigation.Right =
        UINavigation.Top = UINavigation.Bottom = UINavigation.Last = UINavigation.Next = null;

    [Fact]
    public void Grid_SizesPixelsAutoAndWeightColumns_AndPlacesEachChildInItsCell()
    {
        Grid grid = new Grid(new ContentRectangle(0, 0, 300, 40), 4, 1, SizeType.Weight);
        grid.SetColumn(0, SizeType.Pixels, 50);
        grid.SetColumn(1, SizeType.Auto);
        grid.SetColumn(3, SizeType.Weight, 3);
        IControl fixed_item = new ControlCollection(ContentRectangle.Stretched);
        IControl auto_item = new ControlCollection(new ContentRectangle(0, 0, 40, 20)) { Margin_local = new FloatSpace(5, 0) };
        IControl light_item = new ControlCollection(ContentRectangle.Stretched);
        IControl heavy_item = new ControlCollection(ContentRectangle.Stretched);
        grid.Transfer(fixed_item, 0, 0);
        grid.Transfer(auto_item, 1, 0);
        grid.Transfer(light_item, 2, 0);
        grid.Transfer(heavy_item, column: 3);

        grid.UpdateSize();

        // 50 fixed, 40 + 2 * 5 margin for the auto column, and the 200 left shared 1 : 3.
        Assert.Equal(new[] { 0f, 50f }, X_and_width(fixed_item));
        Assert.Equal(new[] { 55f, 40f }, X_and_width(auto_item));
        Assert.Equal(new[] { 100f, 50f }, X_and_width(light_item));
        Assert.Equal(new[] { 150f, 150f }, X_and_width(heavy_item));
        Assert.Equal(40f, heavy_item.GetRectangleGlobal().global.height);
    }

    [Fact]
    public void Grid_WithoutWidth_AlignedRight_IsAsWideAsItsAutoColumns()
    {
        // As ModDefineEdit's up, down and delete buttons, with weighted columns around them.
        var row = new ControlCollection(new ContentRectangle(0, 0, 300, 40));
        var grid = new Grid(new ContentRectangle(0, 0, 0, 40), 4, 1, SizeType.Weight) { horizontal_alignment = HorizontalAlignment.Right };
        grid.SetColumn(1, SizeType.Auto);
        grid.SetColumn(2, SizeType.Auto);
        IControl up = new ControlCollection(new ContentRectangle(0, 0, 40, 40));
        IControl down = new ControlCollection(new ContentRectangle(0, 0, 40, 40));
        grid.Transfer(up, 1, 0);
        grid.Transfer(down, 2, 0);
        row.Transfer(grid);

        row.UpdateSize();

        Assert.Equal(new[] { 220f, 40f }, X_and_width(up));
        Assert.Equal(new[] { 260f, 40f }, X_and_width(down));
    }

    [Fact]
    public void Button_FiresOnButtonPress_OnAPressAndReleaseOverIt()
    {
        Assert.Equal(1, PressAndRelease(enabled: true));
    }

    [Fact]
    public void DisabledButton_DoesNotFireOnButtonPress()
    {
        Assert.Equal(0, PressAndRelease(enabled: false));
    }

    [Fact]
    public void ClearAnimation_KeepsTheAnimationThatAnEndHandlerStarts()
    {
        IControl control = new ControlCollection(new ContentRectangle(0, 0, 10, 10));
        control.SetAnimation(AnimationPresets.Opacity(0, 1));
        Animation next = AnimationPresets.Opacity(1, 1);
        control.OnAnimationEnd += () => control.SetAnimation(next);

        control.ClearAnimation();

        Assert.Same(next, control.Current_animation);
    }

    private static float[] X_and_width(IControl control)
    {
        ContentSize global = control.GetRectangleGlobal().global;
        return new[] { global.x, global.width };
    }

    /// <summary>
    /// Runs the frames the engine runs: the OS mouse state goes through InputMouse, and the
    /// UIHandler reads that each update.
    /// </summary>
    private static int PressAndRelease(bool enabled)
    {
        UIHandler ui = new UIHandler(null, null);
        // Without a device the UI cannot be given a size, so the root is told to test its
        // children anyway.
        ui.controls.always_collide = true;
        Button button = new Button(new ContentRectangle(0, 0, 100, 50), null);
        int presses = 0;
        button.OnButtonPress += () => presses++;
        button.Enabled = enabled;
        ui.AddControl(button);

        TestGame.Click(ui, new Vector2(10, 10));
        return presses;
    }
}
