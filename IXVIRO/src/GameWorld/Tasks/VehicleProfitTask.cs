using Microsoft.Xna.Framework;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld.Tasks
{
    /// <summary>
    /// Task that needs certain amount of vehicles to be profitable
    /// </summary>
    public class VehicleProfitTask : ITask
    {
        /// <summary>
        /// The player, which the task is assigned to
        /// </summary>
        Company player;
        /// <summary>
        /// All vehicles
        /// </summary>
        VehicleBaseUser[] vehicles;
        /// <summary>
        /// Vehicles with positive balance this month
        /// </summary>
        int profitable;
        /// <summary>
        /// Task finished
        /// </summary>
        bool finished;
        /// <summary>
        /// Current progress of the tasks' completion in <0;1>
        /// </summary>
        public float Progress => (float)profitable / vehicles.Length;
        /// <summary>
        /// Title of the task
        /// </summary>
        public string Header
        {
            get
            {
                return "<!cicon_company> " + Data.Localization.GetTasks("vehicle_profit");
            }
        }
        /// <summary>
        /// State of complettion of this task
        /// </summary>
        public string State
        {
            get
            {
                return StrConversions.OutOf(profitable, vehicles.Length);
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
        /// Creates task for a certain amount of vehicles being profitable
        /// </summary>
        public VehicleProfitTask(VehicleBaseUser[] vehicles, Session session)
        {
            // Only the session's player is stored; the array is kept as passed and is replaced,
            // not edited, when Update compacts it.
            player = session.GetPlayer();
            this.vehicles = vehicles;
        }
        /// <summary>
        /// Creates new task from given saved data
        /// </summary>
        public VehicleProfitTask(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            player = scene.Session.GetPlayer();
            SetData(header, stream, scene);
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
            // Unlike the upgrade task there is no preferred start; index 0 is used unless a
            // tracked vehicle is found.
            int i = 0;
            //if there was one before
            if (session.Scene.tracking != null)
            {
                //for next in row
                for (int j = 0; j < vehicles.Length; j++)
                {
                    if (vehicles[j] == session.Scene.tracking)
                    {
                        // Selection moves to the vehicle after the tracked one and wraps to the
                        // start, e.g. tracked at the last index gives index 0.
                        i = (j + 1) % vehicles.Length;
                        break;
                    }
                }
            }
            // Select assumes at least one vehicle; an empty array would be indexed out of range.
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
                // Destroyed vehicles are dropped rather than replaced, so selling a vehicle
                // shrinks the goal.
                if (vehicles[i] != null && !vehicles[i].Destroyed)
                    count++;
            }
            //finish
            if (count == 0)
            {
                // With no vehicles left the task ends; Progress then divides zero by zero.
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
                    if (vehicles[i] != null && !vehicles[i].Destroyed)
                    {
                        array[j++] = vehicles[i];
                    }
                }
                vehicles = array;
            }
            //count the profitable ones
            profitable = 0;
            for (int i = 0; i < vehicles.Length; i++)
            {
                // A vehicle counts as profitable only when this month's balance is above 100, so a
                // small positive balance does not count.
                if (vehicles[i].Balance.GetCurrentMonth() > 100)
                {
                    profitable++;
                }
            }
        }
        /// <summary>
        /// Use one task action
        /// </summary>
        public void NextMonth(Session session)
        {
            // Any month change ends the task, so only the current month's balance can complete it.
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
            tooltip.AddDescription(Data.Localization.GetTasks("vehicle_profit_info"));
            tooltip.AddSeparator();
            tooltip.AddBoldLabel("<!cl:month:" + Data.Localization.GetVehicle("last_month") + ">");
            PathArrow[] _paths = new PathArrow[vehicles.Length];
            for (int i = 0; i < vehicles.Length; i++)
            {
                Button button = ButtonPresets.GetBlack(ContentRectangle.Zero, scene.Engine, out ControlCollection collection);
                button.horizontal_alignment = HorizontalAlignment.Center;
                tooltip.AddContent(button, null, false);
                _paths[i] = new PathArrow(vehicles[i], scene);
                _paths[i].strength = 2;
                Label name = LabelPresets.GetDefault(vehicles[i].GetName(), scene.Engine);
                name.Margin_local = new PriraVio.Utility.FloatSpace((float)Data.MainData.Margin_content, Data.MainData.Margin_content_items);
                collection.Transfer(name);
                // The label starts with last month's balance, but each button update replaces it
                // with the current month's value and colour.
                Label balance = LabelPresets.GetDefault(StrConversions.GetBalance(vehicles[i].Balance.GetLastMonth(), scene.currency, false), scene.Engine);
                balance.Margin_local = new PriraVio.Utility.FloatSpace((float)Data.MainData.Margin_content, Data.MainData.Margin_content_items);
                balance.horizontal_alignment = HorizontalAlignment.Right;
                collection.Transfer(balance);
                Vector2 name_size = name.GetSizeText;
                Vector2 balance_size = balance.GetSizeText;
                button.Size_local = new Vector2(name_size.X + balance_size.X + (float)(Data.MainData.Margin_content * 4), (float)Data.MainData.Size_button);
                VehicleBaseUser _vehicle = vehicles[i];
                button.OnButtonPress += delegate
                {
                    _vehicle.Select(scene);
                    scene.tracking = _vehicle;
                };
                button.OnUpdate += delegate
                {
                    balance.Text = StrConversions.GetBalance(_vehicle.Balance.GetCurrentMonth(), scene.currency, false);
                    // Zero counts as positive here for colour only; counting still needs more than
                    // 100.
                    if (_vehicle.Balance.GetCurrentMonth() < 0)
                    {
                        balance.Color = LabelPresets.Color_negative;
                    }
                    else
                    {
                        balance.Color = LabelPresets.Color_positive;
                    }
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
        }
        /// <summary>
        /// Save data about this task
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            // The type byte is written first so the loader can pick this task's constructor.
            stream += (byte)6;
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
            // Entries that fail to load or are not vehicles become null; Update drops them.
            vehicles = new VehicleBaseUser[(int)stream];
            for (int i = 0; i < vehicles.Length; i++)
            {
                vehicles[i] = Users.UserTypesHandle.SetData(stream, scene) as VehicleBaseUser;
            }
        }
    }
}
