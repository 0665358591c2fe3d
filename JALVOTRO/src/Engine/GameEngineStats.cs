/*
 * Builds and toggles a translucent on-screen overlay that shows frame rate, update rate, play
 * time, triangle and draw-call counts, and VRAM use. Toggle either creates the single instance
 * held in a static field and adds it to the engine UI, or closes the existing one. The private
 * constructor stacks the rows top to bottom by passing a running vertical offset through GetFPS
 * and each GetLine call, then GetBack sizes the collection to the final offset and adds a
 * half-transparent background. Whenever the collection raises OnUpdate, Update rewrites every
 * label's text from engine.Metrics.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
namespace JALVOTRO.Engine;
public class GameEngineStats
{
    private const int Line_height = 24;
    private const int Margin = 8;

    /// <summary>
    /// Holds the visible overlay; null means it is hidden, and Toggle switches between the two
    /// states.
    /// </summary>
    private static GameEngineStats? main=null;
    public IControl Main_control => main_collection;
    private ControlCollection main_collection;
    private Label rfps;
    private Label fps;
    private Label ups;
    private Label time;
    private Label draw;
    private Label vram;
    private GameEngineStats(GameEngine engine)
    {
        // Starts with a zero rectangle; GetBack later gives the collection its real size.
        main_collection = new(ContentRectangle.Zero);
        main_collection.OnUpdate += () => Update(engine);
        float pos = 0;
        
        // Row order sets the on-screen order, and GetBack must run last because it needs the total
        // height accumulated in pos.
        GetFPS(engine,ref pos);
        GetLine(engine, ref pos, out time);
        GetLine(engine, ref pos, out draw);
        GetLine(engine, ref pos, out vram);
        GetBack(engine,(int)pos);
    }
    public static void Toggle(GameEngine engine)
    {
        if (main is not null)
        {
            // Clearing the static field after starting the close animation means the next Toggle
            // builds a fresh instance rather than reusing this one.
            main.main_collection.CloseWithAnimation(true);
            main = null;
            return;
        }
        main = new(engine);
        main.main_collection.vertical_alignment = VerticalAlignment.Bottom;
        engine.UI.AddControl(main.main_collection);
    }
    private void Update(GameEngine engine)
    {
        // An exception part way through leaves the labels not yet reached showing their previous
        // text.
        try
        {

        // Adding 0.5 before truncating rounds non-negative values to the nearest integer, e.g.
        // 59.6 becomes 60.1 and then 60.
        rfps.Text = StrConversions.CleanNumber((int)(engine.Metrics.Frames_per_second + 0.5f));

        // Below 0.1 ms the rate is not computed and a fixed capped text is shown instead.
        if (engine.Metrics.Fps_ms < 0.1f)
            fps.Text = @$"fps: >9,999(<0.1ms)";
        else
            fps.Text = @$"fps: {StrConversions.CleanNumber((int)(engine.Metrics.Fps + 0.5f))}({StrConversions.GetRounded(engine.Metrics.Fps_ms)}ms)";

        if (engine.Metrics.Ups_ms < 0.1f)
            ups.Text = @$"ups: >9,999(<0.1ms)";
        else
            ups.Text = @$"ups: {StrConversions.CleanNumber((int)(engine.Metrics.Ups + 0.5f))}({StrConversions.GetRounded(engine.Metrics.Ups_ms)}ms)";

        // The colons are escaped for the TimeSpan format, and "hh" shows only the hours within a
        // day, so 25 hours played displays as 01.
        time.Text = engine.Metrics.Time_played.ToString("hh\\:mm\\:ss");

        draw.Text = $"Triangles (Draw Calls): {StrConversions.GetRounded(engine.Metrics.Triangles)} ({StrConversions.GetRounded(engine.Metrics.Draw_calls)})";
        vram.Text = "VRam: "+StrConversions.GetBytes(GameMetrics.GetVram(engine.Device));
        }
        catch { }
    }
    private void GetFPS(GameEngine engine,ref float pos)
    {
        // One row of three weighted columns, 500 wide; the first column, which holds the raw frame
        // rate, is given a weight of 0.25.
        Grid grid = new(new(Margin, pos, 500, Line_height,1), 3, 1, SizeType.Weight);
        grid.SetColumn(0, SizeType.Weight, 0.25f);
        main_collection.Transfer(grid);

        rfps = GetLabel(engine);
        rfps.horizontal_alignment = HorizontalAlignment.Left;
        grid.Transfer(rfps, 0, 0);

        ups = GetLabel(engine);
        grid.Transfer(ups, 1, 0);

        fps = GetLabel(engine);
        grid.Transfer(fps, 2, 0);
        // Advances the offset by the row's height so the next row starts directly below it.
        pos += grid.Size_local.Y;
    }
    private void GetLine(GameEngine engine, ref float pos,out Label label)
    {
        // Each single-label row is a 100-wide container at the current offset, with its label
        // left-aligned.
        ControlContainer container = new(new ContentRectangle(Margin, pos, 100, Line_height,1));
        
        main_collection.Transfer(container);

        label = GetLabel(engine);
        label.horizontal_alignment = HorizontalAlignment.Left;
        container.TransferContent(label);
        pos += container.Size_local.Y;
    }
    private static Label GetLabel(GameEngine engine)
    {
        return new(engine.Data.D_font.Get(engine))
        {
            horizontal_alignment = HorizontalAlignment.Center,
            vertical_alignment = VerticalAlignment.Center,
            Text = "",
            Color = Color.Black
        };
    }
    private void GetBack(GameEngine engine, int height)
    {
        ISpriteUI sprite = engine.Data.D_sprite_empty;
        // The background is 500 wide, the same as the FPS grid, and as tall as all the rows; white
        // multiplied by 0.5 makes it half transparent.
        UI.Control.Image image = new(new ContentRectangle(0, 0, 500, height,1), sprite)
        {
            Color = Color.White * 0.5f,
        };
        // The collection takes the background's size, so the bottom alignment set in Toggle
        // depends on this height.
        main_collection.Size_local = image.Size_local;
        main_collection.Transfer(image);
        main_collection.MoveToBottom(image);
    }
}
