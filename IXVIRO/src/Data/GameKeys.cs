/*
 * Lists input actions: camera movement and zoom, quick save and load, UI zoom, road, route and
 * rail actions, focus, pause and speed, accept and back, display toggles, cheat mode, map views,
 * rename and remove. Values are implicit and follow declaration order.
 */
namespace IXVIRO.Data
{
    public enum GameKeys
    {
        // General movement
        Move_up,
        Move_down,
        Move_left,
        Move_right,
        Zoom_in,
        Zoom_out,
        Quick_save,
        Quick_load,
        UI_zoom_in,
        UI_zoom_out,

        // Main Actions
        New_road,
        New_route,
        New_rails,
        Focus,

        // Time
        Toggle_pause,
        Speed_play,
        Speed_fast,
        Speed_fastest,
        Speed_increase,
        Speed_decrease,

        // UI
        Accept,
        Back,

        // Graphics
        Toggle_fullscreen,
        Toggle_ui,

        // Cheats
        Cheat_mode,

        // Map Views
        View_normal,
        View_company,
        View_profit,
        Rename,

        // Various
        Remove_mode,
    }
}
