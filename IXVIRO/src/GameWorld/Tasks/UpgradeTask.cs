using Microsoft.Xna.Framework;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.GameWorld.Tasks
{
    /// <summary>
    /// Task of upgrading certain vehicles
    /// </summary>
    public class UpgradeTask : ITask
    {
        /// <summary>
        /// The player, which the task is assigned to
        /// </summary>
        Company player;
        /// <summary>
        /// All vehicles to upgrade
        /// </summary>
        VehicleBaseUser[] vehicles;
        /// <summary>
        /// Base entity to upgrade to
        /// </summary>
        Data.Entities.VehicleBaseEntity entity;
        /// <summary>
        /// How many vehicles has been upgraded
        /// </summary>
        int upgraded;
        /// <summary>
        /// Task finished
        /// </summary>
        bool finished;
        /// <summary>
        /// List of vehicles to check if they have been upgraded
        /// </summary>
        public GrowArray<VehicleBaseUser> upgraded_vehicles;
        /// <summary>
        /// Current progress of the tasks' completion in <0;1>
        /// </summary>
        public float Progress => (float)upgraded / vehicles.Length;
        /// <summary>
        /// Title of the task
        /// </summary>
        public string Header
        {
            get
            {
                return "<!cicon_company> " + Data.Localization.GetTasks("upgrade");
            }
        }
        /// <summary>
        /// State of complettion of this task
        /// </summary>
        public string State
        {
            get
            {
                return StrConversions.OutOf(upgraded, vehicles.Length);
            }
        }
        /// <summary>
        /// If true, it is just a bonus task
        /// </summary>
        public bool Bonus
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Creates upgrade task for upgrading certain vehicles to a certain entity
        /// </summary>
        public UpgradeTask(VehicleBaseUser[] vehicles, Data.Entities.VehicleBaseEntity entity, Session session)
        {
            // Only the session's player is stored; the vehicles array is kept as passed, so later
            // compaction in Update replaces the field rather than editing the caller's array.
            player = session.GetPlayer();
            this.vehicles = vehicles;
            this.entity = entity;
            upgraded_vehicles = new GrowArray<VehicleBaseUser>(8);
        }
        /// <summary>
        /// Creates new task from given saved data
        /// </summary>
        public UpgradeTask(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            player = scene.Session.GetPlayer();
            // SetData must run after the player is set; it can mark the task finished when the
            // saved entity no longer loads.
            SetData(header, stream, scene);
            // The list of upgraded vehicles is never saved, so after loading, destroyed vehicles
            // cannot be matched to replacements until new ones are added.
            upgraded_vehicles = new GrowArray<VehicleBaseUser>(8);
        }
        /// <summary>
        /// Change language
        /// </summary>
        public void LanguageChange(Session session)
        {
        }
        /// <summary>
        /// Select all needed objects
        /// </summary>
        public void Select(Session session)
        {
            //for unupgraded
            int i = 0;
            // Starts at the first vehicle still below the target tier; if all are upgraded, index
            // 0 is used.
            for (int j = 0; j < vehicles.Length; j++)
            {
                if (vehicles[j].Entity_base.Tier < entity.Tier)
                {
                    i = j;
                    break;
                }
            }
            //if there was one before
            if (session.Scene.tracking != null)
            {
                //for next in row
                for (int j = 0; j < vehicles.Length; j++)
                {
                    // When the tracked vehicle is in the list, selection moves to the next one and
                    // wraps, e.g. tracked at index 2 of 3 gives index 0, so repeated Select calls
                    // cycle through the vehicles.
                    if (vehicles[j] == session.Scene.tracking)
                    {
                        i = (j + 1) % vehicles.Length;
                        break;
                    }
                }
            }
            // Select assumes at least one vehicle; with an empty array the index is out of range.
            session.Scene.tracking = vehicles[i];
            //select
            vehicles[i].Select(session.Scene);
        }
        /// <summary>
        /// Update task
        /// </summary>
        public void Update(Session session)
        {
            //check destroyed
            int count = 0;
            for (int i = 0; i < vehicles.Length; i++)
            {
                // A destroyed vehicle is swapped for its upgraded replacement so that selling and
                // rebuying counts as an upgrade rather than a loss.
                if (vehicles[i] != null && vehicles[i].Destroyed)
                {
                    vehicles[i] = GetUpgraded(vehicles[i]);
                    if (vehicles[i] != null)
                        count++;
                }
                else if (vehicles[i] != null)
                    count++;
            }
            //finish
            if (count == 0)
            {
                // With no vehicles left the task ends; the empty array keeps Length at zero, so
                // Progress divides by zero and gives NaN.
                vehicles = new VehicleBaseUser[0];
                finished = true;
                return;
            }
            //copy
            if (count != vehicles.Length)
            {
                VehicleBaseUser[] array = new VehicleBaseUser[count];
                for (int i = 0, j = 0; i < vehicles.Length; i++)
                {
                    // Replacements found above are not destroyed, so they pass this filter and
                    // keep their slot order.
                    if (vehicles[i] != null && !vehicles[i].Destroyed)
                    {
                        array[j++] = vehicles[i];
                    }
                }
                vehicles = array;
            }
            //check if upgraded
            upgraded = 0;
            foreach (VehicleBaseUser vehicle in vehicles)
            {
                // A vehicle counts once its tier reaches the target, so upgrading beyond the
                // target also counts.
                if (vehicle != null && vehicle.Entity_base.Tier >= entity.Tier)
                {
                    upgraded++;
                    continue;
                }
            }
        }
        /// <summary>
        /// Finds new vehicle with same instructions and that is higher grade than from previous one
        /// </summary>
        VehicleBaseUser GetUpgraded(VehicleBaseUser from)
        {
            for (int i = 0; i < upgraded_vehicles.Count; i++)
            {
                VehicleBaseUser current = upgraded_vehicles[i];
                // A match needs the same vehicle type, a strictly higher tier than the destroyed
                // vehicle and the same route instructions; the first match in the list wins.
                if (current.Type == from.Type && current.Entity_base.Tier > from.Entity_base.Tier && current.Route.Instructions.Same(from.Route.Instructions))
                    return current;
            }
            return null;
        }
        /// <summary>
        /// Use one task action
        /// </summary>
        public void NextMonth(Session session)
        {
            // Any month change ends the task, so the task only lasts until the month ends.
            finished = true;
        }
        /// <summary>
        /// Task is finished and cannot be used anymore
        /// </summary>
        public bool Finished(Session session)
        {
            return finished;
        }
        /// <summary>
        /// Add task information
        /// </summary>
        public void AddInfo(TooltipPreset tooltip, GameScene scene)
        {
            tooltip.AddDescription(Data.Localization.GetTasks("upgrade_info"));
            tooltip.AddSeparator();
            tooltip.AddBoldLabel(Data.Localization.GetTasks("needs_upgrade"));
            // One path arrow per vehicle is drawn while the tooltip is open and destroyed when it
            // closes.
            PathArrow[] _paths = new PathArrow[vehicles.Length];
            for (int i = 0; i < vehicles.Length; i++)
            {
                Button button = ButtonPresets.GetBlack(ContentRectangle.Zero, scene.Engine, out ControlCollection collection);
                button.horizontal_alignment = HorizontalAlignment.Center;
                _paths[i] = new PathArrow(vehicles[i], scene);
                _paths[i].strength = 2;
                Label name = LabelPresets.GetDefault(vehicles[i].GetName(), scene.Engine);
                name.Margin_local = new FloatSpace((float)Data.MainData.Margin_content, Data.MainData.Margin_content_items);
                collection.Transfer(name);
                Label target = LabelPresets.GetDefault(vehicles[i].Route.Destination.GetNameWithIcon(scene), scene.Engine, LabelPresets.Color_stats);
                target.Margin_local = new FloatSpace((float)Data.MainData.Margin_content, Data.MainData.Margin_content_items);
                target.horizontal_alignment = HorizontalAlignment.Right;
                collection.Transfer(target);
                Vector2 name_size = name.GetSizeText;
                Vector2 target_size = target.GetSizeText;
                button.Size_local = new Vector2(name_size.X + target_size.X + (float)(Data.MainData.Margin_content * 4), (float)Data.MainData.Size_button);
                tooltip.AddContent(button, null, false);
                // A local copy is captured so each button's handler selects its own vehicle, not
                // the loop's last one.
                VehicleBaseUser _vehicle = vehicles[i];
                button.OnButtonPress += delegate
                {
                    _vehicle.Select(scene);
                    scene.tracking = _vehicle;
                };
            }
            tooltip.Main_control.OnUpdate += delegate
            {
                for (int i = 0; i < _paths.Length; i++)
                {
                    _paths[i].Update(scene.UI.Frame_time, scene);
                }
            };
            tooltip.Main_control.OnClose += delegate
            {
                for (int i = 0; i < _paths.Length; i++)
                {
                    _paths[i].Destroy(scene, true);
                }
            };
            tooltip.AddSeparator();
            tooltip.AddDescription(Data.Localization.GetTasks("upgrade_to").Replace("{vehicle}", $"<!cl:e.{entity.Name}:{entity.GetNameWithIcons()}>"));
        }
        /// <summary>
        /// Save data about this task
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            // The type byte is written first so the loader can pick this task's constructor before
            // SetData reads the entity.
            stream += (byte)10;
            header.SaveEntity(stream, entity);
            stream += vehicles.Length;
            for (int i = 0; i < vehicles.Length; i++)
            {
                Users.UserTypesHandle.GetData(vehicles[i], stream);
            }
        }
        /// <summary>
        /// Load data about this task
        /// </summary>
        void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            entity = header.LoadEntity<Data.Entities.VehicleBaseEntity>(stream);
            if (entity == null)
            {
                // An entity missing from the loaded data falls back to the first road vehicle only
                // to avoid a null, and the task is marked finished.
                entity = Data.MainData.Road_vehicles[0];
                finished = true;
            }
            // Entries that fail to load or are not vehicles become null; Update drops them from
            // the array.
            vehicles = new VehicleBaseUser[(int)stream];
            for (int i = 0; i < vehicles.Length; i++)
            {
                vehicles[i] = Users.UserTypesHandle.SetData(stream, scene) as VehicleBaseUser;
            }
        }
    }
}
