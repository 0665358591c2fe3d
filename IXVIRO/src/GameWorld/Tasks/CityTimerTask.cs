/*
 * Shows one city's timer as a task entry. Progress, header and remaining time are all computed
 * live from the city's Timer against the Discover_timer_city default, so the task keeps only the
 * city reference and a cached localized header. It is built either fresh, which plays the
 * new-timer sound, or from a save stream, and it writes itself back as a tag byte plus the city
 * id.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using IXVIRO.UI.Floating;
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld.Tasks
{
    public class CityTimerTask : ITask
    {
        private string name;
        private CityUser city;

        /// <summary>
        /// Example: with a default of 200 and a Timer of 50 this gives 0.25, and State shows the
        /// remaining 150 formatted without seconds. Bonus turns true once Timer reaches the
        /// default.
        /// </summary>
        public float Progress => (float)city.Timer / MainData.Defaults.Discover_timer_city;
        public string Header => name;
        public string State => StrConversions.GetTimeNoSeconds(MainData.Defaults.Discover_timer_city - city.Timer);
        public bool Bonus => Progress >= 1;

        public CityTimerTask(CityUser city, Session session)
        {
            this.city = city;
            GetName(session.Scene);

            MainData.Sound_new_timer.Play();
        }
        public CityTimerTask(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            // SetData has to run before GetName because GetName reads city.
            SetData(header, stream, scene);
            GetName(scene);
        }

        public void LanguageChange(Session session) => GetName(session.Scene);
        private void GetName(GameScene scene) => name = "<!cicon_city> " + Localization.GetTasks("city_timer").Replace("{city}", city.GetNameWithIcon(scene));
        public void Select(Session session)
        {
            city.Select(session.Scene);
            session.Scene.tracking = city;
        }

        public void Update(Session session)
        {
        }
        public void NextMonth(Session session)
        {
        }
        public bool Finished(Session session) => city.Timer == 0;
        public void AddInfo(TooltipPreset tooltip, GameScene scene)
        {
            tooltip.AddDescription(Localization.GetTasks("city_timer_info").Replace("{city}", city.GetNameWithIcon(scene)));
        }

        public void GetData(SavingHeader header, SavingStream stream)
        {
            // The byte 12 tags the record; SetData reads only the ushort city id that follows it.
            stream += (byte)12;
            stream += city.City.City_id;
        }
        
        private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            city = scene.Cities[(ushort)stream].User;
        }
    }
}
