/*
 * Builds the main-menu credits screen as a faded, scrollable column of centred headers, names and
 * clickable links, with a back button below it. The constructor runs three steps in a fixed order.
 * First it creates the root control, then the scroll content is filled, and then the back button
 * is added. Populate threads a running vertical offset by reference through AddHeader, AddLink and
 * AddName so that each row is placed under the previous one. The root control's per-frame Update
 * and the back button both return to the main menu.
 */
using IXVIRO.Data;
using Microsoft.Xna.Framework;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.UI.MainMenu;

public class CreditsUI
{
    GameEngine engine;
    ControlCollection main_control,main_collection;
    /// <summary>
    /// Shares FeedbackUI's width so that both menu panels line up at the same size.
    /// </summary>
    static public int Width=>FeedbackUI.Width;
    public CreditsUI(GameEngine engine)
    {
        StateLog.SetState("Entered Credits");
        this.engine=engine;
        // Must run before Populate and GetBackButton, because both of them transfer their controls
        // into main_control.
        GetMainControl();
        Populate();
        GetBackButton();
    }
    public static void Open(GameEngine engine)
    {
        // The backdrop is opened before the new credits control is shown inside it.
        MainMenuBack.Open(engine);
        MainMenuBack.Show(new CreditsUI(engine).main_control);
    }
    void Update()
    {
        // Once the control is detached or is fading out, the mouse is hidden and hotkeys are
        // ignored, so a closing screen cannot reopen the menu.
        if(main_control.Ui==null||main_control.Closing)
        {
            main_control.Mouse_visible=false;
            return;
        }
        if(Main.BlockInput())
            return;
        if(Hotkeys.BackPressed())
            MainMenuUI.Open(engine);
    }
    void GetMainControl()
    {
        main_control=new(ContentRectangle.Stretched);
        main_control.Zoom_local=Main.Settings.ui_zoom;
        // Starts invisible and fades to full opacity through the animation set below, and it fades
        // back to zero on close.
        main_control.Opacity=0f;
        main_control.OnUpdate+=Update;
        main_control.SetAnimation(AnimationPresets.Opacity(1f,0.1f,null));
        main_control.SetCloseAnimation(AnimationPresets.Opacity(0f,0.1f,null));
        Image image=new(ContentRectangle.Stretched,MainData.Panel_settings_shadow);
        image.Zoom_local=10f;
        main_control.Transfer(image);
        // The panel is Width plus one content margin on each side, so the credits column sits
        // inside it.
        image=new(new(0,0,Width+MainData.Margin_content*2,0),MainData.Panel_load_back);
        image.horizontal_alignment=HorizontalAlignment.Center;
        image.vertical_alignment=VerticalAlignment.Top;
        main_control.Transfer(image);
    }
    void GetBackButton()
    {
        // Half the panel width and two button heights tall, centred at the bottom.
        Button button=ButtonPresets.GetSettings(new(0,0,Width/2,MainData.Size_button*2),engine,out ControlCollection collection);
        button.horizontal_alignment=HorizontalAlignment.Center;
        button.vertical_alignment=VerticalAlignment.Bottom;
        button.Margin_local=new(MainData.Size_button);
        // Shows the gamepad icon for the engine's key 21 next to the label.
        ISpriteUI sprite=engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(engine.Keys.GetGamepadKey(21)));
        SettingsUI.SetUpBottomButton(collection,"go_back",sprite,engine);
        main_control.Transfer(button);
        button.OnButtonPress+=()=>MainMenuUI.Open(engine);
    }
    void Populate()
    {
        // The scroll area is built only on the first call; later calls just clear the rows so the
        // list can be rebuilt without stacking a second scroll.
        if(main_collection==null)
        {
            main_collection=new(ContentRectangle.Zero);
            main_collection.Margin_local=new(MainData.Size_button,0);
            main_collection.horizontal_alignment=HorizontalAlignment.Stretch;
            ScrollSettings settings=ContentPreset.GetScrollSettings();
            settings.history="stats";
            IControl scroll=ScrollPreset.GetVertical(new(0,0,Width-MainData.Size_button,0),main_collection,settings);
            scroll.horizontal_alignment=HorizontalAlignment.Center;
            scroll.vertical_alignment=VerticalAlignment.Stretch;
            // Three button heights of vertical margin match the back button's two heights plus its
            // one-height margin.
            scroll.Margin_local=new(0,MainData.Size_button*3);
            main_control.Transfer(scroll);
        }
        else
            main_collection.Clear();
        // A running offset: each Add call writes its row at y and then advances it, and extra gaps
        // are added directly. For example, with Size_button 40 the first header row ends at y=40,
        // and the gap then moves it to 80.
        int y=0;
        AddHeader("Worldwide Rush",1,ref y);
        y+=MainData.Size_button;
        AddHeader("Fentelio Games",0.85f,ref y);
        AddName("Alex Carter", ref y);
        AddName("Sam Porter", ref y);
        y+=MainData.Size_button/2;
        AddHeader("Past Members",0.65f,ref y);
        AddName("Jamie Lane - UI design", ref y);        
        y+=MainData.Size_button;
        AddHeader("Support and Bugfixes",0.75f,ref y);
        AddName("Helper42", ref y);                
        y+=MainData.Size_button;
        AddHeader("Monogame", 0.75f, ref y);
        AddLink("https://monogame.net/", ref y);
        AddName("Framework the game is built on", ref y);
        y+=MainData.Size_button;
        AddHeader("Nasa", 0.75f, ref y);
        AddLink("https://visibleearth.nasa.gov/", ref y);
        AddName("Earth heightmaps and satellite maps", ref y);
        y+=MainData.Size_button;
        AddHeader("OpenStreetMap", 0.75f, ref y);
        AddLink("https://www.openstreetmap.org/", ref y);
        AddName("Countries and cities information", ref y);
        y+=MainData.Size_button;
        AddHeader("Kiln", 0.75f, ref y);
        AddLink("https://www.shipmap.org/", ref y);
        AddName("Reference for global shipping routes", ref y);
        y+=MainData.Size_button;
        AddHeader("4Boars", 0.75f, ref y);
        AddLink("https://4boars.com/", ref y);
        AddName("Launch trailer",ref y);
        y+=MainData.Size_button;
        AddHeader("Pre-Release Playtesters", 0.75f, ref y);
        AddName("Redfin", ref y);
        AddName("Chris Hollow", ref y);
        AddName("Tidewalker", ref y);
        AddName("Brightmoor", ref y);
        AddName("pebble", ref y);
        AddName("NovaQ", ref y);
        AddName("Eng. Grin", ref y);
        // The final offset becomes the content height, which lets the scroll know how far it can
        // move.
        main_collection.Size_local=new(0,y);
    }
    void AddHeader(string name,float size,ref int y)
    {
        ControlCollection collection=new(new(0,y,0,MainData.Size_button));
        collection.horizontal_alignment=HorizontalAlignment.Center;
        main_collection.Transfer(collection);
        // Advances by the row's reported total size, so the label's zoom below does not change the
        // spacing.
        y+=(int)collection.Size_local_total.Y;
        Label label=LabelPresets.GetMainMenu(name,engine);
        label.horizontal_alignment=HorizontalAlignment.Center;
        label.Zoom_local=size;
        collection.Transfer(label);
    }
    void AddLink(string name,ref int y)
    {
        Button button=ButtonPresets.Get(new(0,y,0,MainData.Size_button),engine,out ControlCollection collection,null,click_sound:MainData.Sound_button_02_press,hover_sound:MainData.Sound_button_02_hover);
        button.horizontal_alignment=HorizontalAlignment.Center;
        main_collection.Transfer(button);
        y+=(int)button.Size_local_total.Y;
        Label label=LabelPresets.GetDefault(name,engine,LabelPresets.Color_link);
        label.horizontal_alignment=HorizontalAlignment.Center;
        label.Zoom_local=1.1f;
        collection.Transfer(label);
        // The button is created with zero width and then sized to the label text plus one button
        // size of padding.
        button.Size_local=new(label.GetSizeText.X+MainData.Size_button,button.Size_local.Y);
        // The lambda captures this link's own text, so each button opens its own page.
        button.OnButtonPress+=()=>OpenLink(name);
    }
    void OpenLink(string link)
    {
        try
        {
            // Opens the page in the Steam overlay; any exception is discarded so that a failed
            // call leaves the menu as it is.
            Steamworks.SteamFriends.ActivateGameOverlayToWebPage(link,Steamworks.EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default);
        }
        catch{}
    }
    void AddName(string name,ref int y)
    {
        ControlCollection collection=new(new(0,y,0,MainData.Size_button));
        collection.horizontal_alignment=HorizontalAlignment.Center;
        main_collection.Transfer(collection);
        y+=(int)collection.Size_local_total.Y;
        // Same layout as a header, but it uses the default label in the stats colour at a fixed
        // zoom of 1.1.
        Label label=LabelPresets.GetDefault(name,engine,LabelPresets.Color_stats);
        label.horizontal_alignment=HorizontalAlignment.Center;
        label.Zoom_local=1.1f;
        collection.Transfer(label);
    }
}
