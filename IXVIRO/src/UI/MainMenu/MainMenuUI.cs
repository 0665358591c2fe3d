/*
 * Builds the main menu and handles its input. The menu has a centered button column whose buttons
 * depend on whether a game is running, a logo above that column, a news panel with a social-link
 * grid on the right, and a changelog/statistics/credits row at the bottom. The constructor adds
 * every piece to one root collection in a fixed order, because later steps need earlier results:
 * the root itself, the achievement flag, the column's height and the column's buttons. The pieces
 * start hidden and fade and slide in with their open animations. Button actions open other menus,
 * load saves, or queue restart and exit work behind a LoadFade transition.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Diagnostics;
using System.IO;
using KeyState = JALVOTRO.Utility.KeyState;

namespace IXVIRO.UI.MainMenu
{
    public class MainMenuUI
    {
        //links
        const string Link_steam = "https://store.steampowered.com/app/APP_ID/Example_Game/";
        /// <summary>
        /// Targets for the social, blog and vote buttons. The social and blog links open through
        /// OpenLink in the Steam overlay; the vote link opens through the system shell.
        /// </summary>
        const string Link_facebook = "https://www.facebook.com/profile.php?id=PROFILE_ID";
        const string Link_x = "https://x.com/example_game";
        const string Link_instragram = "https://www.instagram.com/example_game/";
        const string Link_youtube = "https://www.youtube.com/@ExampleGame";
        const string Link_tiktok = "https://www.tiktok.com/@example.game";
        const string Link_discord = "https://discord.gg/INVITE_CODE";
        const string Link_reddit = "https://www.reddit.com/r/ExampleGame/";
        const string Link_blog = "https://steamcommunity.com/app/APP_ID/allnews/";
        const string Link_vote = "https://docs.google.com/forms/d/e/FORM_ID/viewform?usp=dialog";

        //steam
        const uint Steam_app_id = 0;

        //game
        GameEngine engine;

        //content
        bool in_game;

        /// <summary>
        /// Root of the whole menu. Every other piece is transferred into it, its OnUpdate drives
        /// Update each frame, and its close animation fades it out over 0.1 s.
        /// </summary>
        ControlCollection main_control;

        /// <summary>
        /// The order of steps matters. The root must exist before anything is transferred into it,
        /// and achievements_done must be read before GetLogo decides whether to add the label.
        /// GetButtons must run before GetLogo, which uses the returned height, and before GetLinks,
        /// which rewires the column's navigation.
        /// </summary>
        private MainMenuUI(GameEngine engine)
        {
            StateLog.SetState("Entered Main Menu");

            this.engine = engine;

            // in_game stays false unless the main scene is a GameScene whose mode is not None.
            // That flag chooses between the "continue/restart" and "continue/new game" button
            // sets.
            if (engine.Main_scene is GameScene scene)
            {
                in_game = scene.Settings.Game_mode != GameMode.None;
            }

            GetMainControl();

            CheckIfAchievementsAreDone();

            int buttons = GetButtons(out ControlCollection buttons_collection);
            GetLogo(buttons);
            GetLinks(buttons_collection);
            GetStats();
        }

        /// <summary>
        /// Opens this menu
        /// </summary>
        public static void Open(GameEngine engine)
        {
            // The backdrop is opened first, and the freshly built root collection is then shown on
            // it. The MainMenuUI instance itself is kept alive only through the delegates
            // registered on its controls.
            MainMenuBack.Open(engine);
            MainMenuBack.Show(new MainMenuUI(engine).main_control);
        }

        //methods

        /// <summary>
        /// Opens a link in the browser
        /// </summary>
        public static void OpenLink(string link)
        {
            try
            {
                // Shows the page in the Steam overlay. Any exception, for example when Steam is
                // not running, is swallowed, so the click then does nothing.
                Steamworks.SteamFriends.ActivateGameOverlayToWebPage(link, Steamworks.EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks if all achievements are done
        /// </summary>
        private void CheckIfAchievementsAreDone()
        {
            try
            {
                if (Main.Achievements != null)
                {
                    // Stays false if Main.Achievements is null or if Finished throws, so the gold
                    // label is simply not shown.
                    achievements_done = Main.Achievements.Finished();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Set by CheckIfAchievementsAreDone and read once by GetLogo to decide whether to add the
        /// "achievements done" label.
        /// </summary>
        bool achievements_done;

        /// <summary>
        /// update
        /// </summary>
        private void Update()
        {
            // Once the root is detached or closing, the cursor is hidden and input is ignored, so
            // keys pressed during the close animation do nothing.
            if (main_control.Ui == null || main_control.Closing)
            {
                main_control.Mouse_visible = false;
                return;
            }
            if (Main.BlockInput())
            {
                return;
            }
            // Quick load works both before and during a game. The load and the menu close both run
            // inside the LoadFade callback, so they happen behind the fade.
            if (engine.Keys.GetKey((int)GameKeys.Quick_load, KeyState.Pressed))
            {
                LoadFade.Open(engine, () =>
                {
                    WorldSaving.QuickLoad(engine.Main_scene as GameScene, "QuickSave.save");
                    MainMenuBack.Close();
                });
            }
            // Back and gamepad Start close the menu only when it sits over a running game. On the
            // title screen there is nothing behind it to return to.
            if (!in_game) return;
            if (Hotkeys.BackPressed() || engine.Keys.Game_pad.GetButton(Buttons.Start, KeyState.Pressed))
            {
                MainMenuBack.Close();
            }
        }

        /// <summary>
        /// Gets the main control
        /// </summary>
        private void GetMainControl()
        {
            main_control = new ControlCollection(ContentRectangle.Stretched);
            // The base zoom of 0.7 is scaled by the user's UI zoom setting, so a ui_zoom of 1.2
            // gives 0.84.
            main_control.Zoom_local = 0.7f * Main.Settings.ui_zoom;

            //update
            main_control.OnUpdate += Update;

            //animations
            main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));
        }

        /// <summary>
        /// Gets the logo
        /// </summary>
        private void GetLogo(int buttons)
        {
            Image image = new Image(MainData.Panel_logo);

            //position
            image.vertical_alignment = VerticalAlignment.Center;
            // Centers the logo just above the vertically centered button column. With a column
            // height of 600 and a logo height of 200, Y = -300 - 100 = -400. The buttons / 2 is
            // integer division, so an odd height rounds toward zero.
            image.Location_local = new(0, -buttons / 2 - image.Size_local.Y / 2);

            //content
            image.Opacity = 0;

            main_control.Transfer(image);

            //animations
            Animation animation = AnimationPresets.Opacity(1, 0.2f);
            // The open animation fades the logo in while sliding it to X = 300 at the same height.
            // The close animation below slides it back to X = 0.
            animation.Add(AnimationPresets.Location(new(300, image.Location_local.Y), 0.2f));
            image.SetAnimation(animation);


            animation = AnimationPresets.Opacity(0, 0.2f);
            animation.Add(AnimationPresets.Location(new(0, image.Location_local.Y), 0.2f));
            image.SetCloseAnimation(animation);

            // The label is added only when every achievement is finished. It otherwise shares the
            // logo's starting position.
            if (!achievements_done) return;

            //achievements_done text
            Label label = LabelPresets.GetDefault(Localization.GetInfo("ach_done"), engine);
            label.Location_local = new(0, -buttons / 2 - image.Size_local.Y / 2);
            label.vertical_alignment = VerticalAlignment.Center;
            label.Color = new(255, 220, 83);

            label.Opacity = 0;
            label.Zoom_local = 1.5f;

            main_control.Transfer(label);

            //animations
            animation = AnimationPresets.Opacity(1, 0.2f);
            // The target point is divided by the label's 1.5 zoom, so (620, logoY + 80) becomes
            // about (413.3, (logoY + 80) / 1.5) in local units.
            animation.Add(AnimationPresets.Location(new Vector2(620, image.Location_local.Y + 80) / label.Zoom_local, 0.2f));
            label.SetAnimation(animation);


            animation = AnimationPresets.Opacity(0, 0.2f);
            animation.Add(AnimationPresets.Location(new Vector2(0, image.Location_local.Y) / label.Zoom_local, 0.2f));
            label.SetCloseAnimation(animation);
        }

        /// <summary>
        /// Gets buttons, returns total size
        /// </summary>
        private int GetButtons(out ControlCollection collection)
        {
            //create collection
            ControlCollection buttons_collection = new(new ContentRectangle(0, 0, 0, 0, 1f));
            // The collection starts with zero size. Its real size is set at the end from the
            // accumulated location, and vertical centering then uses that height.
            buttons_collection.vertical_alignment = VerticalAlignment.Center;

            //content
            buttons_collection.Opacity = 0;

            collection = buttons_collection;

            //create buttons
            Vector2 location = new();

            //animation
            Animation animation = AnimationPresets.Opacity(1, 0.2f);
            // Fades the column in while sliding it to X = 600, then back to X = 0 when it closes.
            animation.Add(AnimationPresets.Location(new(600, 0), 0.2f));
            buttons_collection.SetAnimation(animation);

            //close animation
            animation = AnimationPresets.Opacity(0, 0.2f);
            animation.Add(AnimationPresets.Location(new(0, 0), 0.2f));
            buttons_collection.SetCloseAnimation(animation);

            //create buttons
            if (in_game)
            {
                // When a game is running, "continue" simply closes the menu, and "restart" asks
                // for confirmation before rebuilding the scene.
                buttons_collection.Transfer(AddButton(Localization.GetMainMenu("continue"), ref location, MainMenuBack.Close));
                buttons_collection.Transfer(AddButton(Localization.GetGeneral("restart"), ref location, Restart));
            }
            else
            {
                // On the title screen, "continue" appears only if continue.txt names a save that
                // WorldSaving.Valid accepts.
                if (CanContinue())
                {
                    buttons_collection.Transfer(AddButton(Localization.GetMainMenu("continue"), ref location, Continue));
                }

                buttons_collection.Transfer(AddButton(Localization.GetMainMenu("new_game"), ref location, OpenNewGame));
            }

            // Each extra Size_button added to location.Y leaves a gap between button groups.
            // AddButton itself advances location by 1.6 × Size_button per button.
            location.Y += MainData.Size_button;

            if (in_game)
            {
                buttons_collection.Transfer(AddButton(Localization.GetMainMenu("save_game"), ref location, OpenSaveGame));
            }

            buttons_collection.Transfer(AddButton(Localization.GetMainMenu("load_game"), ref location, OpenLoadGame));
            buttons_collection.Transfer(AddButton(Localization.GetMainMenu("settings"), ref location, OpenSettings));

            if (!in_game)
            {
                // The mods button is offered only on the title screen.
                buttons_collection.Transfer(AddButton(Localization.GetSteam("mods"), ref location, OpenMods));
            }

            location.Y += MainData.Size_button;

            buttons_collection.Transfer(AddButton(Localization.GetMainMenu("leave_feedback"), ref location, OpenFeedback));

            location.Y += MainData.Size_button;

            if (in_game)
            {
                buttons_collection.Transfer(AddButton(Localization.GetMainMenu("exit"), ref location, ExitToMainMenu));
            }

            // Example height, in Size_button units, on the title screen with a valid continue: 1.6
            // × 7 buttons + 3 gaps = 14.2. In game there are 8 buttons, which gives 15.8.
            buttons_collection.Transfer(AddButton(Localization.GetMainMenu("exit_game"), ref location, Main.AddCloseTask));

            // Puts navigation focus on the first button, which is "continue" when it is present.
            engine.UI.Navigation.UpdateControl(buttons_collection[0]);

            //navigation links
            NavigationLinks.CreateTopDown(buttons_collection);

            // The column width is fixed at 600. Its height is the final accumulated Y, which is
            // also what the method returns to GetLogo.
            buttons_collection.Size_local = new Vector2(600, location.Y);
            main_control.Transfer(buttons_collection);

            return (int)location.Y;
        }

        /// <summary>
        /// Restart
        /// </summary>
        private void Restart()
        {
            GameScene scene = engine.Main_scene as GameScene;

            // The dialog shows the last save time so the player can judge what a restart would
            // lose. Cancel does nothing, and confirming calls DoRestart.
            ConfirmUI.Get(Localization.GetMainMenu("restart_question"),
                          Localization.GetMainMenu("last_saved").Replace("{time}", scene.Last_save.GetTime()),
                          () => { }, DoRestart, engine, null, Localization.GetGeneral("restart"));
        }

        /// <summary>
        /// Restarts the game
        /// </summary>
        private void DoRestart()
        {
            // The restart is queued through Main.AddTask instead of running inside the dialog
            // callback. Main later calls the Restart(Main) overload.
            Main.AddTask(Restart);
        }

        /// <summary>
        /// Restarts the game
        /// </summary>
        private void Restart(Main main)
        {
            // The current scene's settings are captured before the fade starts. The new GameScene
            // is then built from those same settings, which restarts the same setup.
            NewGameSettings _settings = (main.engine.Main_scene as GameScene).Settings;

            LoadFade.Open(main.engine, () =>
            {
                MainMenuBack.Close();
                engine.CreateSceneAndClear(new GameScene(_settings));
            });
        }

        /// <summary>
        /// Returns true if there is a valid save file that can be continued
        /// </summary>
        private bool CanContinue()
        {
            // continue.txt holds a save file name relative to the user data folder. The path is
            // built by joining that folder with the file's text.
            string _file = Main.GetUserDataPath() + "continue.txt";

            //check if the save file exists
            if (!File.Exists(_file))
            {
                return false;
            }

            //check if the save file is valid
            _file = Main.GetUserDataPath() + File.ReadAllText(_file);

            // An existing but invalid or unreadable save hides the continue button, because
            // validity is checked against the loaded game data.
            return WorldSaving.Valid(_file, engine.Data);
        }

        /// <summary>
        /// Adds a button
        /// </summary>
        private Button AddButton(string text, ref Vector2 position, Action action = null, bool green = false)
        {
            //panel
            Button button = ButtonPresets.Get(new ContentRectangle(position.X, position.Y, 0, MainData.Size_button * 1.6f, 1f), engine,
                                              out ControlCollection collection,
                                               null, MainData.Panel_gradient, click_sound: MainData.Sound_button_04_press, hover_sound: MainData.Sound_button_04_hover);

            button.horizontal_alignment = HorizontalAlignment.Stretch;
            main_control.Transfer(button);

            // The caller's position advances by the button height, so consecutive calls stack
            // buttons downward with no gap.
            position.Y += MainData.Size_button * 1.6f;

            //label
            Label label = LabelPresets.GetMainMenu(text, engine);
            // The label starts at X = 100 to leave room for the gamepad icon placed to its left
            // below.
            label.Location_local = new Vector2(100, 0);
            collection.Transfer(label);

            // Labels whose text starts with "S" are nudged right by 10/7 (about 1.43) units.
            if (text.Length > 0 && text[0] == 'S')
            {
                label.Location_local = new Vector2(100f + (10f / 7f), 0);
            }

            if (green)
            {
                label.Color = LabelPresets.Color_positive;
            }

            //icon
            string key = engine.Keys.GetGamepadKey((int)GameKeys.Accept);

            Image _icon = new Image(engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(key)));
            _icon.vertical_alignment = VerticalAlignment.Center;
            // The icon's right edge sits one content margin left of the label's scaled X. With a
            // label X of 100, zoom 1, icon width 40 and margin 10, X = 100 - 40 - 10 = 50.
            _icon.Location = new Vector2(label.Location_local.X * label.Zoom_local - _icon.Size_local.X - MainData.Margin_content, 0);
            _icon.Opacity = 0;

            collection.Transfer(_icon);

            // On hover, the accept-button icon fades in only when the current control type is
            // gamepad. Otherwise it fades to 0. Leaving the button always hides it.
            button.OnMouseEnter += () => _icon.SetAnimation(AnimationPresets.Opacity(engine.Keys.control_type == ControlType.Gamepad ? 1 : 0, 0.2f));
            button.OnMouseLeave += () => _icon.SetAnimation(AnimationPresets.Opacity(0, 0.2f));

            // Passing no action gives a visible but disabled button.
            if (action == null)
            {
                button.Enabled = false;
            }
            else
            {
                button.OnButtonPress += () => action();
            }

            return button;
        }

        /// <summary>
        /// Gets the links
        /// </summary>
        /// <param name="collection"></param>
        private void GetLinks(ControlCollection collection)
        {
            //container
            Grid container = new Grid(new(0, 0, 800 - MainData.Size_button * 4, 200, 1), 6, 2, SizeType.Weight);
            // A 6×2 grid anchored bottom-right: row 0 holds the "socials" heading across all
            // columns, and row 1 holds one icon per column.
            container.horizontal_alignment = HorizontalAlignment.Right;
            container.vertical_alignment = VerticalAlignment.Bottom;
            container.Margin_local = new FloatSpace(MainData.Size_button * 3, MainData.Size_button);
            // The grid starts offset right by half its width. The open animation slides it to 0,
            // and the close animation slides it a full width right.
            container.Location_local = new Vector2(container.Size_local.X / 2, 0);

            //content
            container.Opacity = 0;

            // Row 1 is fixed at 100 pixels. Row 0 keeps weight sizing from the remaining height.
            container.SetRow(1, SizeType.Pixels, 100);

            //animations
            Animation animation = AnimationPresets.Opacity(1, 0.2f);
            animation.Add(AnimationPresets.Location(new(0, 0), 0.2f));
            container.SetAnimation(animation);


            animation = AnimationPresets.Opacity(0, 0.2f);
            animation.Add(AnimationPresets.Location(new(container.Size_local.X, 0), 0.2f));
            container.SetCloseAnimation(animation);

            main_control.Transfer(container);

            // The news panel is built here so its blog button exists before the navigation links
            // are wired below.
            Button blog_post = GetNews();

            Label text = LabelPresets.GetMainMenu(Localization.GetMainMenu("socials"), engine);
            text.horizontal_alignment = HorizontalAlignment.Center;
            text.Zoom_local = 0.9f;
            container.Transfer(text, 0, 0, container.Columns_count, 1);

            //buttons
            Button reddit = GetSocialButton(MainData.Icon_social_reddit, MainData.Icon_social_reddit_hover, Link_reddit);
            container.Transfer(reddit, 0, 1);

            Button discord = GetSocialButton(MainData.Icon_social_discord, MainData.Icon_social_discord_hover, Link_discord);
            container.Transfer(discord, 1, 1);

            Button twitter = GetSocialButton(MainData.Icon_social_x, MainData.Icon_social_x_hover, Link_x);
            container.Transfer(twitter, 2, 1);

            Button instagram = GetSocialButton(MainData.Icon_social_instagram, MainData.Icon_social_instagram_hover, Link_instragram);
            container.Transfer(instagram, 3, 1);

            Button tiktok = GetSocialButton(MainData.Icon_social_tiktok, MainData.Icon_social_tiktok_hover, Link_tiktok);
            container.Transfer(tiktok, 4, 1);

            Button youtube = GetSocialButton(MainData.Icon_social_youtube, MainData.Icon_social_youtube_hover, Link_youtube);
            container.Transfer(youtube, 5, 1);

            //navigation
            for (int i = 0; i < collection.Count; i++)
            {
                // Each menu button keeps the third and fourth links that CreateTopDown set. Its
                // other link slots are replaced with the blog button or the first social button,
                // so focus can move from the column to the right-hand panels.
                collection[i].Links = new NavigationLinks(blog_post, blog_post, collection[i].Links.Top, collection[i].Links.Bottom, reddit, blog_post);
            }

            // Sets weight 1 on the first button's navigation links.
            collection[0].Links.weight = 1;

            // The blog button's links lead back to the first menu button or down to the social
            // row.
            if (blog_post != null)
            {
                blog_post.Links = new NavigationLinks(collection[0], collection[0], reddit, reddit, collection[0], reddit);
            }
            // In the social row, the first two links name the previous and next icon and wrap
            // around, so reddit and youtube are each other's neighbors. The other slots lead to
            // the blog button or the first menu button.
            reddit.Links = new NavigationLinks(youtube, discord, blog_post, blog_post, blog_post, collection[0]);
            discord.Links = new NavigationLinks(reddit, twitter, blog_post, blog_post, blog_post, collection[0]);
            twitter.Links = new NavigationLinks(discord, instagram, blog_post, blog_post, blog_post, collection[0]);
            instagram.Links = new NavigationLinks(twitter, tiktok, blog_post, blog_post, blog_post, collection[0]);
            tiktok.Links = new NavigationLinks(instagram, youtube, blog_post, blog_post, blog_post, collection[0]);
            youtube.Links = new NavigationLinks(tiktok, reddit, blog_post, blog_post, blog_post, collection[0]);
        }

        /// <summary>
        /// Gets news
        /// </summary>
        private Button GetNews()
        {
            //make panel
            Panel container = new Panel(new(800, 0, 0, 0, 1f), MainData.Panel_button_black);
            container.horizontal_alignment = HorizontalAlignment.Right;
            // The panel is right-aligned, 800 wide, with a Size_button margin. Its
            // ContentRectangle starts at X = 800 and the open animation slides it to 0.
            container.Margin_local = new FloatSpace(MainData.Size_button);

            container.use_multi_texture = true;
            container.Color = Color.Black * 0.25f;

            //content
            container.Opacity = 0;

            main_control.Transfer(container);

            //animations
            Animation animation = AnimationPresets.Opacity(1, 0.2f);
            animation.Add(AnimationPresets.Location(new(0, 0), 0.2f));
            container.SetAnimation(animation);


            animation = AnimationPresets.Opacity(0, 0.2f);
            animation.Add(AnimationPresets.Location(new(800, 0), 0.2f));
            container.SetCloseAnimation(animation);

            // y is the running layout cursor for the panel's contents. It starts one Size_button
            // down, and each Get* helper advances it.
            float y = MainData.Size_button;

            //content
            ControlCollection content = new ControlCollection(ContentRectangle.Stretched);
            container.TransferContent(content);

            GetText(Localization.GetInfo("next_text"), content, ref y);

            // GetText leaves a 2 × Size_button gap after the text. One Size_button of it is taken
            // back here so the date sits closer to the text.
            y -= MainData.Size_button;

            GetDate(StrConversions.GetYear(2026), content, ref y);

            GetFeature(Localization.GetInfo("vote_cargo"), content, ref y);
            GetFeature(Localization.GetInfo("vote_multiplayer"), content, ref y);

            Button blogpost = null;

            blogpost = GetBlogposts(content, ref y);

            // The panel's height is the final cursor value, so it grows to fit whatever content
            // was added.
            container.Size_local = new Vector2(800, y);

            return blogpost;
        }

        /// <summary>
        /// Adds text
        /// </summary>
        private void GetText(string text, ControlCollection collection, ref float y)
        {
            const float Width = 800;

            ControlCollection container = new ControlCollection(new(0, y, 0, 0, 1f));
            container.horizontal_alignment = HorizontalAlignment.Stretch;
            collection.Transfer(container);

            // The wrap width is divided by the 0.7 zoom, so the text fits in 800 - 2 × Size_button
            // once scaled. With a Size_button of 40 that is 720 / 0.7, which truncates to 1028.
            LongText label = LabelPresets.GetText(text, engine, (int)((Width - MainData.Size_button * 2) / 0.7f));

            label.Font = (IFont)MainData.Font_main_menu.Get(engine);
            label.Zoom_local = 0.7f;

            label.Opacity = 0.75f;
            label.horizontal_alignment = HorizontalAlignment.Center;
            label.vertical_alignment = VerticalAlignment.Center;

            container.Transfer(label);

            // Both components are set to the text height. Horizontal stretching supplies the
            // actual width.
            container.Size_local = new Vector2(label.GetSizeText.Y);

            // The cursor moves past the text plus a 2 × Size_button gap.
            y += container.Size_local.Y + MainData.Size_button * 2;
        }

        /// <summary>
        /// Adds a date
        /// </summary>
        private void GetDate(string name, ControlCollection collection, ref float y)
        {
            // The row starts one content margin below the cursor. Its fixed height of Size_button
            // is known at construction, so the cursor can advance before the label is added.
            ControlCollection container = new ControlCollection(new(0, y + MainData.Margin_content, 0, MainData.Size_button, 1f));
            container.horizontal_alignment = HorizontalAlignment.Stretch;
            collection.Transfer(container);

            y += container.Size_local_total.Y + MainData.Size_button;

            Label text = LabelPresets.GetMainMenu(name, engine);

            text.horizontal_alignment = HorizontalAlignment.Center;
            text.Zoom_local = 0.75f;
            text.Opacity = 0.8f;

            container.Transfer(text);
        }

        /// <summary>
        /// Adds a header
        /// </summary>
        private void GetHeader(string name, ControlCollection collection, ref float y)
        {
            ControlCollection container = new ControlCollection(new(0, y, 0, MainData.Size_button, 1f));
            container.horizontal_alignment = HorizontalAlignment.Stretch;
            collection.Transfer(container);

            y += container.Size_local_total.Y + MainData.Size_button;

            // Like GetDate, but the label uses the positive color and has no extra top margin or
            // reduced opacity.
            Label text = LabelPresets.GetMainMenu(name, engine, LabelPresets.Color_positive);

            text.horizontal_alignment = HorizontalAlignment.Center;
            text.Zoom_local = 0.75f;

            container.Transfer(text);
        }

        /// <summary>
        /// Adds a feature
        /// </summary>
        private void GetFeature(string name, ControlCollection collection, ref float y)
        {
            ControlCollection container = new ControlCollection(new(0, y, 0, MainData.Size_button, 1f));
            container.horizontal_alignment = HorizontalAlignment.Stretch;
            collection.Transfer(container);

            // Feature rows are spaced by only two content margins, which is tighter than the other
            // panel rows.
            y += container.Size_local_total.Y + MainData.Margin_content * 2;

            Label label = LabelPresets.GetMainMenu("<!cicon_right_x2> " + name, engine);

            label.Zoom_local = 0.7f;
            // The margin is divided by the 0.7 zoom, so after scaling it comes out as 2 ×
            // Size_button.
            label.Margin_local = new(MainData.Size_button * 2 / label.Zoom_local);

            container.Transfer(label);
        }

        /// <summary>
        /// Adds blogposts
        /// </summary>
        private Button GetBlogposts(ControlCollection collection, ref float y)
        {
            // A green button three Size_button tall that opens the blog page in the Steam overlay
            // through OpenLink.
            Button button = ButtonPresets.GetGreen(new(0, y, 0, MainData.Size_button * 3, 1f), engine, out ControlCollection panel_collection);

            button.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Margin_local = new FloatSpace(MainData.Size_button * 2, MainData.Size_button);
            button.OnButtonPress += () => OpenLink(Link_blog);
            collection.Transfer(button);

            LongText text = LabelPresets.GetText(Localization.GetMainMenu("read_blog"), engine, 800);

            text.horizontal_alignment = HorizontalAlignment.Center;
            text.vertical_alignment = VerticalAlignment.Center;
            text.Font = (IFont)MainData.Font_main_menu.Get(engine);
            text.Zoom_local = 0.75f;
            panel_collection.Transfer(text);

            // Advances the cursor by the button's total size, which includes its margins.
            y += button.Size_local_total.Y;

            return button;
        }

        /// <summary>
        /// Gets the vote now button
        /// </summary>
        private Button GetVoteNowButton(ControlCollection collection, ref float y)
        {
            // Same layout as the blog button, but using a pulsing text preset whose press opens
            // the vote form.
            var button = ButtonPresets.TextGreenPulse(new(0, y, 0, MainData.Size_button * 3, 1f), Localization.GetMainMenu("vote_now"), engine);

            button.Control.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Control.Margin_local = new FloatSpace(MainData.Size_button * 2, MainData.Size_button);
            button.Control.OnButtonPress += OpenVoteLink;
            collection.Transfer(button.Control);

            button.Label.Font = (IFont)MainData.Font_main_menu.Get(engine);

            y += button.Control.Size_local_total.Y;

            return button.Control;
        }

        /// <summary>
        /// Opens the vote link (Google Form)
        /// </summary>
        private void OpenVoteLink()
        {
            // UseShellExecute lets the operating system open the link with its default handler.
            // This goes outside the Steam overlay that OpenLink uses.
            Process.Start(new ProcessStartInfo(Link_vote) { UseShellExecute = true });
        }

        /// <summary>
        /// Gets the buy button
        /// </summary>
        private Button GetBuyButton(ControlCollection collection, ref float y)
        {
            //container
            Button button = ButtonPresets.GetGreen(new(0, y, 0, MainData.Size_button * 3, 1f), engine, out ControlCollection panel_collection);
            button.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Margin_local = new FloatSpace(MainData.Size_button * 2, MainData.Size_button);
            button.OnButtonPress += OpenSteamLink;
            collection.Transfer(button);

            //label
            LongText text = LabelPresets.GetText(Localization.GetMainMenu("buy_now"), engine, 500);

            text.horizontal_alignment = HorizontalAlignment.Center;
            text.custom = LongText.Custom.Center_alignment;
            text.Font = (IFont)MainData.Font_main_menu.Get(engine);
            text.Zoom_local = 0.85f;
            text.snaps_to_pixel = false;
            panel_collection.Transfer(text);

            // The button's height is resized to the wrapped text's height plus one Size_button
            // above and below.
            button.Size_local = new Vector2(0, text.GetSizeText.Y + (MainData.Size_button * 2));

            //icon
            Image image = new Image(MainData.Icon_social_steam);
            image.horizontal_alignment = HorizontalAlignment.Center;
            image.vertical_alignment = VerticalAlignment.Center;
            image.Zoom_local = 0.9f;
            panel_collection.Transfer(image);

            // The text shifts left by half the scaled icon width and the icon sits right of the
            // text's half width plus Size_button, so the pair is roughly centered together.
            text.Location = new(-image.Size_local.X * image.Zoom_local / 2, 0);
            image.Location = new(text.GetSizeText.X * text.Zoom_local / 2 + MainData.Size_button, 0);

            // A second image with the hover sprite is laid over the first, using the same
            // rectangle and a Y of 8.
            image = new Image(image.GetRectangle(), MainData.Icon_social_steam_hover);
            image.Location_local = new Vector2(image.Location_local.X,  8);
            panel_collection.Transfer(image);

            // It fades to 0 and back to 1, 1.5 s each way, and loops, which makes the icon pulse.
            Animation animation = AnimationPresets.Opacity(0, 1.5f, Keyframe.EaseInOut);
            animation.Keyframes[0].AddKeyframe(new Keyframe(1f, Keyframe.EaseInOut), 1.5f);
            animation.loop = true;

            image.SetAnimation(animation);

            y += button.Size_local_total.Y;

            return button;
        }

        /// <summary>
        /// Adds a link button
        /// </summary>
        private Button GetSocialButton(ISpriteUI icon, ISpriteUI icon_hover, string link = null)
        {
            //panel
            Button button = ButtonPresets.Get(new ContentRectangle(0, 0, 100, 100, 1f), engine, out var collection, null, null, false, MainData.Sound_button_01_press, MainData.Sound_button_01_hover);

            button.horizontal_alignment = HorizontalAlignment.Center;
            button.vertical_alignment = VerticalAlignment.Center;

            //link
            if (link != null)
            {
                // Without a link the button gets no press handler, so it still shows hover
                // feedback but does nothing when clicked.
                button.OnButtonPress += () =>
                {
                    OpenLink(link);
                };
            }

            //image
            Image _icon = new Image(icon);

            _icon.horizontal_alignment = HorizontalAlignment.Center;
            _icon.vertical_alignment = VerticalAlignment.Center;
            _icon.Zoom_local = 0.7f;
            collection.Transfer(_icon);

            //sprite change
            button.OnMouseEnter += () => _icon.Graphics = icon_hover;
            // Hover swaps the sprite instead of animating it. Leaving the button restores the
            // normal icon.
            button.OnMouseLeave += () => _icon.Graphics = icon;

            return button;
        }

        /// <summary>
        /// Continues last game
        /// </summary>
        private void Continue()
        {
            // Resolves the save through continue.txt the same way CanContinue does. It does not
            // repeat the validity check, because the button only exists when that check passed.
            string _file = Main.GetUserDataPath() + "continue.txt";

            //check if the save file exists
            if (!File.Exists(_file))
            {
                return;
            }

            _file = Main.GetUserDataPath() + File.ReadAllText(_file);

            // The load and the menu close run behind the fade. If continue.txt has vanished since
            // the menu was built, the click silently does nothing.
            LoadFade.Open(engine, () =>
            {
                WorldSaving.Load(engine.Main_scene as GameScene, _file);
                MainMenuBack.Close();
            });
        }

        /// <summary>
        /// Starts a new game
        /// </summary>
        private void OpenNewGame()
        {
            NewGameUI.Open(engine);
        }

        /// <summary>
        /// Opens Statistics UI
        /// </summary>
        private void OpenStatistics()
        {
            StatisticsUI.Open(engine);
        }

        /// <summary>
        /// Opens credits UI
        /// </summary>
        private void OpenCredits()
        {
            CreditsUI.Open(engine);
        }

        /// <summary>
        /// Opens changelog
        /// </summary>
        private void OpenChangelog()
        {
            ChangelogUI.Open(engine);
        }

        /// <summary>
        /// Opens feedback UI
        /// </summary>
        private void OpenFeedback()
        {
            // Refreshes the connection state before it is read below.
            Main.Connection.Update();

            // With analytics off, the player is asked to enable it first. The enable choice turns
            // analytics on, saves the settings and opens feedback, while the other choice does
            // nothing.
            if (!Main.Settings.analytics)
            {
                ConfirmUI.Get(Localization.GetMainMenu("no_connection"),
                              Localization.GetInfo("analytics"),
                              () => { }, () =>
                              {
                                  Main.Settings.analytics = true;
                                  Main.Settings.Save(engine);
                                  FeedbackUI.Open(engine);
                              }, engine,
                              Localization.GetGeneral("disable"),
                              Localization.GetGeneral("enable")
                                  );
                return;
            }

            // With analytics on but no connection, only a notice is shown.
            if (!Main.Connection.Connected)
            {
                ConfirmUI.Get(Localization.GetMainMenu("no_connection"), null, null, () => { }, engine);
                return;
            }

            FeedbackUI.Open(engine);
        }

        /// <summary>
        /// Goes to main menu
        /// </summary>
        private void ExitToMainMenu()
        {
            // The exit is queued through Main.AddTask instead of being run from the button press.
            // Main then calls the overload below.
            Main.AddTask(ExitToMainMenu);
        }

        /// <summary>
        /// Goes to main menu
        /// </summary>
        private void ExitToMainMenu(Main main)
        {
            ExitToMainMenu(engine);
        }

        /// <summary>
        /// Goes to main menu
        /// </summary>
        public static void ExitToMainMenu(GameEngine engine)
        {
            // Behind the fade, the menu closes and the scene is replaced by one built from empty
            // new-game settings.
            LoadFade.Open(engine, () =>
            {
                MainMenuBack.Close();
                engine.CreateSceneAndClear(new GameScene(NewGameSettings.GetEmpty()));
            });
        }

        /// <summary>
        /// Opens settings
        /// </summary>
        private void OpenSettings()
        {
            SettingsUI.Open(engine);
        }

        /// <summary>
        /// Opens Mods
        /// </summary>
        private void OpenMods()
        {
            ModsUI.Open(engine);
        }

        /// <summary>
        /// Opens Load Game
        /// </summary>
        private void OpenLoadGame()
        {
            LoadSaveUI.OpenLoad(engine);
        }

        /// <summary>
        /// Opens Save Game
        /// </summary>
        private void OpenSaveGame()
        {
            LoadSaveUI.OpenSave(engine);
        }

        /// <summary>
        /// Opens steam shop link
        /// </summary>
        private void OpenSteamLink()
        {
            try
            {
                // Opens the store page for Steam_app_id in the overlay. Exceptions are swallowed,
                // as in OpenLink.
                Steamworks.SteamFriends.ActivateGameOverlayToStore(new Steamworks.AppId_t(Steam_app_id), Steamworks.EOverlayToStoreFlag.k_EOverlayToStoreFlag_None);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Gets the stats
        /// </summary>
        private void GetStats()
        {
            //container
            Grid grid = new(ContentRectangle.Zero, 3, 1, SizeType.Weight);

            // A bottom-aligned row of three text buttons. It starts at X = -100 and slides to 0
            // when opened.
            grid.vertical_alignment = VerticalAlignment.Bottom;
            grid.Zoom_local = 1.35f;

            main_control.Transfer(grid);

            //position
            grid.Location_local = new Vector2(-100, 0);

            //content
            grid.Opacity = 0;

            //animations
            Animation animation = AnimationPresets.Opacity(1, 0.2f);
            animation.Add(AnimationPresets.Location(Vector2.Zero, 0.2f));
            grid.SetAnimation(animation);

            animation = AnimationPresets.Opacity(0, 0.2f);
            // The close target is read here, while Location_local still holds the -100 start, so
            // closing slides the row back out the way it came.
            animation.Add(AnimationPresets.Location(grid.Location_local, 0.2f));
            grid.SetCloseAnimation(animation);

            //create labels
            //changelog
            string changelog = Localization.GetMainMenu("changelog");

            ButtonItem button = ButtonPresets.TextBlack(ContentRectangle.Stretched, changelog, engine);

            //number of new changelogs
            int _new = ChangelogUI.GetNewChanges(engine);

            // A count above zero is appended to the label, for example "Changelog (3)", and the
            // label is recolored. At zero the plain text is kept.
            if (_new > 0)
            {
                changelog += " (" + _new.CleanNumber() + ")";

                button.Label.Color = LabelPresets.Color_stats;
                button.Label.Text = changelog;
            }

            // Outer edges get a full content margin and facing inner edges get half, so
            // neighboring buttons end up one margin apart.
            button.Control.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content, MainData.Margin_content / 2, MainData.Margin_content);

            grid.Transfer(button.Control, 0, 0, 1, 1);

            button.Control.OnButtonPress += OpenChangelog;

            //Statistics
            ButtonItem stats_button = ButtonPresets.TextBlack(ContentRectangle.Stretched, Localization.GetHotkeys("statistics"), engine);
            stats_button.Control.Margin_local = new(MainData.Margin_content / 2, MainData.Margin_content, MainData.Margin_content / 2, MainData.Margin_content);

            grid.Transfer(stats_button.Control, 1, 0, 1, 1);

            stats_button.Control.OnButtonPress += OpenStatistics;

            //credits
            ButtonItem credits_button = ButtonPresets.TextBlack(ContentRectangle.Stretched, Localization.GetMainMenu("credits"), engine);
            credits_button.Control.Margin_local = new(MainData.Margin_content / 2, MainData.Margin_content, MainData.Margin_content, MainData.Margin_content);

            grid.Transfer(credits_button.Control, 2, 0, 1, 1);

            credits_button.Control.OnButtonPress += OpenCredits;

            //grid setting
            float changelog_width = button.Control.Margin_local.Width + button.Label.GetSizeText.X + MainData.Margin_content * 4;
            // Each column's width is its button's horizontal margins, plus its label width, plus
            // four content margins.
            float Statistics_width = stats_button.Control.Margin_local.Width + stats_button.Label.GetSizeText.X + MainData.Margin_content * 4;
            float credits_width = credits_button.Control.Margin_local.Width + credits_button.Label.GetSizeText.X + MainData.Margin_content * 4;

            // The grid's width is the sum of the three widths and its height is Size_button plus
            // two margins. With widths of 120, 140 and 100, the grid is 360 wide.
            grid.Size_local = new Vector2(changelog_width + Statistics_width + credits_width, MainData.Size_button + MainData.Margin_content * 2);

            // Only columns 0 and 1 are fixed in pixels. Column 2 keeps weight sizing and takes the
            // remaining width, which matches credits_width because the total was built from all
            // three.
            grid.SetColumn(0, SizeType.Pixels, changelog_width);
            grid.SetColumn(1, SizeType.Pixels, Statistics_width);
        }
    }
}
