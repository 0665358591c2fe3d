/*
 * Keeps one completion flag per tutorial, stores them in tutorials.dat under the user data path,
 * and decides which tutorial to show next. The constructor loads the file when it exists. Every
 * Mark method and UnmarkAll changes flags and rewrites the whole file through Save straight away,
 * so after each call the file matches memory. GetTutorial checks the flags in a fixed priority
 * order against the scene's state and returns the first tutorial that applies. HighlightControl is
 * a static helper the tutorials use to animate a frame from their tooltip onto a target control.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using IXVIRO.UI.Floating;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld.Tutorial
{
    public class TutorialSystem
    {
        public bool Tooltips { get; private set; }
        public bool Navigation { get; private set; }
        public bool Tasks { get; private set; } = false;
        public bool City { get; private set; } = false;
        public bool Hub { get; private set; } = false;
        public bool Route { get; private set; } = false;
        public bool Vehicle { get; private set; }
        public bool Time { get; private set; }
        public bool Competition { get; private set; }
        public bool Indirect { get; private set; }
        public bool Discovery { get; private set; }


        public TutorialSystem()
        {
            string path = GetSaveFile();

            if (File.Exists(path))
                SetData(new ReadingStream(path));
        }
        /// <summary>
        /// Builds an invisible highlight image over the from control and animates it to the to
        /// control's size and location while fading in. It then holds, and finally grows by 50
        /// pixels while fading out. The image is added to the engine UI and closes itself when the
        /// animation ends.
        /// </summary>
        public static void HighlightControl(IControl from, IControl to, GameScene scene)
        {
            ContentRectangle rect = from.GetRectangleGlobal();

            Image image = new Image(MainData.Panel_highlight)
            {
                Color = LabelPresets.Color_positive,
                Absolute_position = true,
                Absolute_zoom = true,
                Size_local = rect.global.Size,
                Location_local = rect.local.Location,
                Opacity = 0,
            };

            rect = to.GetRectangleGlobal();
            Animation animation = AnimationPresets.Size(rect.global.Size, 1f, Keyframe.EaseOut);
            animation.Add(AnimationPresets.Location(rect.global.Location, 1f, Keyframe.EaseOut));
            animation.Add(AnimationPresets.Opacity(1, 0.25f, null));
            // Keyframes 0, 1 and 2 are size, location and opacity, in the order they were added.
            // Opacity holds at 1 for 0.75 after its 0.25 fade-in.
            animation.Keyframes[2].AddKeyframe(new(1f, null), 0.75f);
            // Growing the size by 50 while moving the location back by 25 keeps the enlarged frame
            // centred on the target, with 25 extra on each side.
            animation.Keyframes[0].AddKeyframe(new(rect.global.Size + new Vector2(50), Keyframe.EaseInOutCubic), 1);
            animation.Keyframes[1].AddKeyframe(new(rect.global.Location - new Vector2(25), Keyframe.EaseInOutCubic), 1);
            animation.Keyframes[2].AddKeyframe(new(0f, Keyframe.EaseInOutCubic), 1);
            image.SetAnimation(animation);

            // The target may move or resize during the animation, so each frame re-reads its
            // rectangle and rewrites the size and location keys for both stages.
            image.OnUpdate += () =>
            {
                rect = to.GetRectangleGlobal();
                animation.Keyframes[0].OverrideKey(0, rect.global.Size);
                animation.Keyframes[1].OverrideKey(0, rect.global.Location);
                animation.Keyframes[0].OverrideKey(1, rect.global.Size + new Vector2(50));
                animation.Keyframes[1].OverrideKey(1, rect.global.Location - new Vector2(25));
            };

            image.OnAnimationEnd += () => image.CloseWithAnimation(true);

            scene.Engine.UI.AddControl(image);
        }



        public void Save()
        {
            SavingStream stream = new SavingStream(16);
            GetData(stream);

            using (FileStream file = File.Create(GetSaveFile()))
                stream.Write(file);
        }

        public void UnmarkAll()
        {
            Tooltips = false;
            Navigation = false;
            Tasks = false;
            City = false;
            Hub = false;
            Route = false;
            Vehicle = false;
            Discovery = false;
            Time = false;
            Competition = false;
            Indirect = false;
            Save();
        }
        public void MarkTooltips()
        {
            Tooltips = true;
            Save();
        }
        public void MarkNavigation()
        {
            Navigation = true;
            Save();
        }
        public void MarkTasks()
        {
            Tasks = true;
            Save();
        }
        public void MarkCity()
        {
            City = true;
            Save();
        }
        public void MarkHub()
        {
            Hub = true;
            Save();
        }
        public void MarkRoute()
        {
            Route = true;
            Save();
        }
        public void MarkVehicle()
        {
            Vehicle = true;
            Save();
        }
        public void MarkDiscovery()
        {
            Discovery = true;
            Save();
        }
        public void MarkTime()
        {
            Time = true;
            Save();
        }
        public void MarkCompetition()
        {
            Competition = true;
            Save();
        }
        public void MarkIndirect()
        {
            Indirect = true;
            Save();
        }


        
        private static string GetSaveFile() => Main.GetUserDataPath() + "tutorials.dat";

        public ITutorialItem? GetTutorial(GameScene scene)
        {
            if (!Tooltips)
                return new TooltipTutorial();

            if (!Navigation)
                return new NavigationTutorial();

            // Hub and Route are offered only to a player with no hubs or no vehicles. A player who
            // already has them skips these, but the flags stay unset.
            if (!Hub && scene.Session.GetPlayer().Hubs == 0)
                return new HubTutorial();

            if (!Route && scene.Session.GetPlayer().Vehicles == 0)
                return new RouteTutorial();

            if (!Vehicle)
                return new VehicleTutorial();

            if (!Time)
                return new TimeTutorial();

            // Tasks and Discovery split by game mode: Discover mode gets the discovery tutorial
            // and every other mode gets the tasks one.
            if (!Tasks && scene.Settings.Game_mode != GameMode.Discover)
                return new TasksTutorial();

            if (!Discovery && scene.Settings.Game_mode == GameMode.Discover)
                return new DiscoveryTutorial();

            if (!Competition && scene.Session.Companies.Count > 1)
                if (PlayerIsCompeting(scene))
                    return new CompetitionTutorial();

            if (!City && scene.Selection.GetCityUI() != null)
                return new CityTutorial();

            if (!Indirect)
            {
                CityUI? city = scene.Selection.GetCityUI();

                // Example: a selected city with Accepts_indirect of 21 triggers the indirect
                // tutorial, while one with exactly 20 does not.
                if (city != null)
                    if (city.City.Accepts_indirect > 20)
                        return new IndirectTutorial();
            }


            return null;
        }

        /// <summary>
        /// Treats the player as competing with more than 10 hubs or more than 50 vehicles. It also
        /// does so when any city on any of their lines has a first hub owned by another company, or
        /// more than one trust entry. Example: 8 hubs and 20 vehicles, with one line through a city
        /// whose first hub belongs to another company, returns true.
        /// </summary>
        private bool PlayerIsCompeting(GameScene scene)
        {
            Company player = scene.Session.GetPlayer();

            if (player.Hubs > 10 || player.Vehicles > 50)
                return true;

            for (int a = 0; a < player.Line_manager.Lines.Count; a++)
            {
                CityUser[] cities = player.Line_manager.Lines[a].Instructions.Cities;

                for (int b = 0; b < cities.Length; b++)
                    if ((cities[b].Hubs.Count > 0 && cities[b].Hubs[0].Company != player.ID) || cities[b].Trust.Items.Count > 1)
                        return true;
            }

            return false;
        }


        /// <summary>
        /// The layout is the game version followed by eleven booleans in exactly this order, and
        /// SetData must read them in the same order.
        /// </summary>
        private void GetData(SavingStream stream)
        {
            stream += Main.Version_game;
            stream += Tooltips;
            stream += Navigation;
            stream += Tasks;
            stream += City;
            stream += Hub;
            stream += Route;
            stream += Vehicle;
            stream += Time;
            stream += Competition;
            stream += Indirect;
            stream += Discovery;
        }
        private void SetData(ReadingStream stream)
        {
            // The version is read only to step past it.
            _ = (PriraVio.Utility.Version)stream;
            Tooltips = stream;
            Navigation = stream;

            // A file may end after any of these groups. Flags that are not read keep their default
            // of false.
            if (stream.End)
                return;

            Tasks = stream;
            City = stream;

            if (stream.End)
                return;

            Hub = stream;
            Route = stream;
            Vehicle = stream;
            Time = stream;
            Competition = stream;
            Indirect = stream;

            if (!stream.End)
                Discovery = stream;
        }
    }
}
