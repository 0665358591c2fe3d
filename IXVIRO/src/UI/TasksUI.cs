/*
 * Shows the player's current tasks as a column of animated buttons over the game scene, together
 * with an optional tutorial button, a header panel and pushed notifications. It also drives a
 * full-screen blinking warning and slows the game when a countdown task nears its limit. Each
 * frame, Update first runs GetTasks, which syncs the on-screen items with the session's task list,
 * then AutoPosition, which animates every control into its slot. Tasks that leave the session list
 * are counted as done or failed for the statistics, then kept on screen until their close
 * animation detaches them. The collapsed state is saved to UI history, and the constructor reads
 * it back.
 */
using Steamworks;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Tasks;
using IXVIRO.GameWorld.Tutorial;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using PriraVio.Utility;
using System;
using System.Linq;

namespace IXVIRO.UI
{
    /// <summary>
    /// Owns one ControlCollection added to the scene UI, and every control it creates is
    /// transferred into that collection. The constructor has to run its steps in order: the
    /// collection exists before any task button is transferred into it, and the tasks array exists
    /// before GetMainTask adds to it.
    /// </summary>
    public class TasksUI
    {
        private readonly GameScene Scene;
        /// <summary>
        /// The session's live task list. Valid and the add loop compare against it by reference,
        /// and new entries are read from it under a lock.
        /// </summary>
        private readonly IXVIRO.GameWorld.Tasks.GameTasks Tasks;
        /// <summary>
        /// Full-screen tint whose opacity Update sets from countdown progress. It stays at 0
        /// outside Discover mode with losing enabled.
        /// </summary>
        private JALVOTRO.UI.Control.Image screen_warning;
        private ControlCollection main_collection;
        private Item main_task;
        private IControl label;
        private ButtonItem button;
        /// <summary>
        /// On-screen task items in display order. An item stays here while its close animation
        /// plays and is removed only when its control's Ui becomes null.
        /// </summary>
        private GrowArray<Item> tasks;
        /// <summary>
        /// Controls added through AddNotification, stacked below the tasks. Entries are pruned once
        /// their Ui is null.
        /// </summary>
        private GrowArray<IControl> notifications;
        /// <summary>
        /// Pending completion sounds, each a countdown decremented by the frame time. One sound
        /// plays when an entry reaches zero, so entries of 0.1 × ID stagger the sounds to match the
        /// close-animation delays.
        /// </summary>
        private GrowArray<float> sounds;

        /// <summary>
        /// At most one tutorial is shown at a time. It is replaced once it reports Finished.
        /// </summary>
        private ITutorialItem tutorial;

        /// <summary>
        /// When true, AutoPosition moves every control to x = -1000, out of view, instead of 0.
        /// </summary>
        private bool collapse;

        public IControl Main_control { get { return main_collection; } }

        /// <summary>
        /// Reads the collapsed state before any button exists, because GetTasks later picks the
        /// collapse icon from it when it creates the toggle button.
        /// </summary>
        public TasksUI(GameScene scene)
        {
            Scene = scene;
            Tasks = scene.Session.Tasks;

            notifications = new GrowArray<IControl>(8);
            sounds = new GrowArray<float>(8);

            // Must come before GetMainTask, because AddTask transfers the new button into
            // main_collection.
            GetMainControl();

            collapse = UIHistory.Get<bool>("tasks_collapse", false);
            tasks = new GrowArray<Item>(8);
            // Creates the main task item with ID 0. It is kept in main_task, separate from the
            // normal task loop, and positioned at the top.
            GetMainTask();

            scene.UI.AddControl(main_collection);
        }

        /// <summary>
        /// GetTasks must run before AutoPosition: it lazily creates the header panel (label) and
        /// the button, which AutoPosition reads without a null check. After layout, Discover mode
        /// with losing enabled watches the highest countdown progress. Below 0.8 it clears the
        /// warning. From 0.8 to 0.9 it blinks at half speed and caps the game speed once. Above 0.9
        /// it blinks at full speed and drops the game speed further, also once.
        /// </summary>
        public void Update()
        {
            GetTasks();
            AutoPosition(false);

            if (Scene.Settings.Game_mode == GameMode.Discover && Scene.Settings.Can_lose)
            {
                // Highest progress among CityTimerTask and UnlockCountryTask items. It stays 0
                // when none are shown, which clears the warning.
                float progress = 0.0f;

                for (int i = 0; i < tasks.Count; i++)
                {
                    if (tasks[i].Task is CityTimerTask || tasks[i].Task is UnlockCountryTask)
                    {
                        progress = Math.Max(progress, tasks[i].Task.Progress);
                    }
                }

                if (!Scene.Settings.Can_lose)
                {
                    progress = 0;
                }

                // Below 0.8, resetting speed_stop re-arms both slowdowns, so the game is throttled
                // again if progress climbs back up later.
                if (progress < 0.8f)
                {
                    screen_warning.Opacity = 0;
                    speed_stop = 0;
                    return;
                }
                else if (progress > 0.9f)
                {
                    // A sine wave at 10 rad/s mapped from [-1,1] to [0,1]. It gives a pulse about
                    // every 0.63 s.
                    float t = (float)Math.Sin(Scene.Engine.Metrics.Time_played.TotalSeconds * 10) * 0.5f + 0.5f;
                    // Scales the pulse by how far progress is into the 0.8 to 1.0 band. For
                    // example, progress 0.95 at peak t = 1 gives opacity 0.75. When the blink
                    // setting is off, opacity is 0.
                    screen_warning.Opacity = Main.Settings.screen_blink ? t * (progress - 0.8f) / 0.2f : 0;

                    // Compares the enum's integer value. Any speed of 2 or higher is forced down
                    // to Play, with an error sound, only if this band has not already throttled
                    // (speed_stop < 2). After that the player may speed up again without being
                    // stopped.
                    if ((int)Scene.Session.GetPlayer().speed >= 2 && speed_stop < 2)
                    {
                        Scene.Session.GetPlayer().speed = IXVIRO.GameWorld.Session.PlaySpeed.Play;
                        IXVIRO.Data.MainData.Sound_error.Play(1);
                        speed_stop = 2;
                    }
                }
                else
                {
                    // Half-frequency pulse for the 0.8 to 0.9 band, so the blink speeds up as the
                    // limit nears.
                    float t = (float)Math.Sin(Scene.Engine.Metrics.Time_played.TotalSeconds * 5) * 0.5f + 0.5f;
                    screen_warning.Opacity = Main.Settings.screen_blink ? t * (progress - 0.8f) / 0.2f : 0;

                    // In this band, only speeds of 3 or higher are cut to Fast, and only once.
                    // speed_stop = 1 still lets the >0.9 band throttle later, because that band
                    // checks < 2.
                    if ((int)Scene.Session.GetPlayer().speed >= 3 && speed_stop < 1)
                    {
                        Scene.Session.GetPlayer().speed = IXVIRO.GameWorld.Session.PlaySpeed.Fast;
                        IXVIRO.Data.MainData.Sound_error.Play(1);
                        speed_stop = 1;
                    }
                }
            }
            else
            {
                screen_warning.Opacity = 0;
            }
        }

        /// <summary>
        /// Flips the collapsed state, swaps the arrow icon, and forces an immediate re-layout that
        /// overrides running animations. The new state is saved under the same key the constructor
        /// reads.
        /// </summary>
        public void ToggleCollapse()
        {
            collapse = !collapse;

            button.Icon.Graphics = collapse ? MainData.Icon_right : MainData.Icon_left;
            AutoPosition(true);

            UIHistory.Add("tasks_collapse", collapse);
        }

        /// <summary>
        /// Adds under a lock on the notifications array, so callers on other threads can push
        /// notifications. AutoPosition then slides each new one in below the tasks.
        /// </summary>
        public void AddNotification(IControl notification)
        {
            lock (notifications)
            {
                notifications.Add(notification);
                main_collection.Transfer(notification);
            }
        }

        /// <summary>
        /// Starts the close animation on each notification and drops them all from the list at
        /// once, without waiting for the animations to finish.
        /// </summary>
        public void ClearNotifications()
        {
            for (int i = 0; i < notifications.Count; i++)
            {
                notifications[i].CloseWithAnimation(true);
            }
            notifications.Clear();
        }

        #region UI
        /// <summary>
        /// Builds the root stretched collection and the hidden warning overlay. This must run
        /// before any other control is transferred in.
        /// </summary>
        private void GetMainControl()
        {
            main_collection = new ControlCollection(ContentRectangle.Stretched);

            screen_warning = new(ContentRectangle.Stretched, MainData.Panel_highlight)
            {
                Color = LabelPresets.Color_negative,
                Zoom_local = 10f,
                Opacity = 0
            };
            main_collection.Transfer(screen_warning);
        }

        /// <summary>
        /// Syncs the UI with the session once per frame. It ticks queued sounds, replaces the main
        /// task when the session's changes, swaps tutorials, lazily builds the header and toggle
        /// button, closes items whose task left the session list, records done and failed counts,
        /// adds items for new tasks and prunes detached notifications. It returns at once while the
        /// root collection is detached or closing.
        /// </summary>
        private void GetTasks()
        {
            if (main_collection.Ui == null || main_collection.Closing)
            {
                return;
            }

            // Iterates backwards so RemoveAt does not skip the element after a removed one. More
            // than one sound can fire in the same frame.
            for (int i = sounds.Count - 1; i >= 0; i--)
            {
                sounds.Items[i] -= main_collection.Ui.Frame_time;
                if (sounds.Items[i] <= 0)
                {
                    sounds.RemoveAt(i);
                    MainData.Sound_task_done.Play(1);
                }
            }

            //Main task
            if (main_task.Task != Tasks.Main_task)
            {
                // A main task is reported as done only if the outgoing one reached full progress.
                // A replaced but unfinished main task closes silently.
                if (main_task.Task.Progress >= 1)
                {
                    MainData.Sound_task_done.Play(1);
                }

                // The close animation is prepared before CloseWithAnimation starts it. The old
                // control then detaches itself while the new main task is created in its place.
                main_task.AddCloseAnimation(Scene.Session);
                main_task.Control.CloseWithAnimation(true);

                GetMainTask();

                // The highest main-task level reached is recorded locally and sent to the server,
                // except in sessions with cheats enabled.
                if (!Scene.Session.GetPlayer().Cheats)
                {
                    Scene.Statistics.MaxCounter("mmtask", Tasks.Main_task.Level);
                    Main.Statistics.MaxCounter("mmtask", Tasks.Main_task.Level);
                    Main.Connection.SendCounter("mmtask", Tasks.Main_task.Level, true, true);
                }
            }

            // A finished tutorial is closed and cleared first, so a following tutorial can be
            // fetched and shown in the same frame.
            if (tutorial != null && tutorial.Finished)
            {
                tutorial.Close();
                tutorial = null;
            }

            if (tutorial == null)
            {
                tutorial = Main.Tutorial.GetTutorial(Scene);

                if (tutorial != null)
                {
                    AddTutorialUI();
                }
            }

            //Tasks
            if (label == null)
            {
                // The header panel is built once and kept in the label field. It starts at opacity
                // 0, so AutoPosition slides and fades it in. Its initial width follows the main
                // task button, and AutoPosition resizes it later.
                Panel panel = new(new ContentRectangle(0, 0, 200, MainData.Size_button), MainData.Panel_company_back_bottom)
                {
                    Margin_local = new FloatSpace(MainData.Margin_content, 0, 0, -MainData.Margin_content),
                    Size_local = new Microsoft.Xna.Framework.Vector2(main_task.Control.Size_local.X, MainData.Size_button),
                    Color = Microsoft.Xna.Framework.Color.Black,
                };
                main_collection.Transfer(panel);
                panel.Opacity = 0;
                panel.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

                panel.OnMouseStillTime += () => { GeneralTooltips.GetTasks(Scene.Engine).AddToControlAuto(panel); };

                // The default header text is the "this_month" string. Discover mode uses the
                // game-mode name instead.
                string text = Localization.GetVehicle("this_month");
                if (Scene.Settings.Game_mode == GameMode.Discover)
                {
                    text = Localization.GetMainMenu("gamemode_discover");
                }

                Label label = LabelPresets.GetBold(text, Scene.Engine);
                label.horizontal_alignment = HorizontalAlignment.Center;
                label.Color = LabelPresets.Color_main * 0.5f;
                panel.TransferContent(label);

                // The local Label shadows the field. The field holds the whole panel, which is
                // what AutoPosition moves and resizes.
                this.label = panel;
            }

            // Built on the first pass while the button has no control. The icon reflects the
            // collapsed state that was loaded earlier, and pressing the button calls
            // ToggleCollapse.
            if (button.Control == null)
            {
                button = ButtonPresets.IconBlack(new ContentRectangle(0, 100, MainData.Size_button, MainData.Size_button),
                    collapse ? MainData.Icon_right : MainData.Icon_left, Scene.Engine);
                button.Control.OnButtonPress += ToggleCollapse;
                main_collection.Transfer(button.Control);
                button.Control.OnMouseStillTime += () => { TooltipPreset.Get(Localization.GetTasks("toggle_tasks"), Scene.Engine).AddToControlAuto(button.Control); };
            }

            //Removing inactive tasks
            int auto = 0;
            int fail = 0;
            // Backward pass over items whose task is no longer in the session list. The Closing
            // and Ui checks make sure each item is counted and animated only once, although it
            // stays in the list for several frames while closing.
            for (int i = tasks.Count - 1; i >= 0; i--)
            {
                if (!Valid(tasks[i].Task) && !tasks[i].Control.Closing && tasks[i].Control.Ui != null)
                {
                    // A task that reached full progress, or any UnlockCountryTask, counts as done
                    // and queues a sound. For example, an item with ID 3 sounds after 0.3 of frame
                    // time. An unfinished CityTimerTask counts as neither done nor failed.
                    if (tasks[i].Task.Progress >= 1 || tasks[i].Task is UnlockCountryTask)
                    {
                        sounds.Add(0.1f * tasks[i].ID);
                        auto++;
                    }
                    else if (!(tasks[i].Task is CityTimerTask))
                    {
                        fail++;
                    }

                    // AddCloseAnimation chooses a slide-right or slide-left animation from the
                    // task's progress. It must be set before CloseWithAnimation starts closing.
                    tasks[i].AddCloseAnimation(Scene.Session);
                    tasks[i].Control.CloseWithAnimation(true);
                }
            }

            // Done and failed counts are added to both scene and global statistics and sent to the
            // server only when non-zero.
            if (auto > 0)
            {
                Scene.Statistics.ChangeCounter("ntasks", auto);

                Main.Statistics.ChangeCounter("ntasks", auto);
                Main.Connection.SendCounter("ntasks", auto);
            }

            if (fail > 0)
            {
                Scene.Statistics.ChangeCounter("ftasks", fail);

                Main.Statistics.ChangeCounter("ftasks", fail);
                Main.Connection.SendCounter("ftasks", fail);
            }

            // Drops items whose close animation has finished and detached their control. Until
            // then, AutoPosition still reserves their space, so the rows below do not jump.
            for (int i = tasks.Count - 1; i >= 0; i--)
            {
                if (tasks[i].Control.Ui == null)
                {
                    tasks.RemoveAt(i);
                }
            }

            //Adding new tasks
            if (!Tasks.Searching)
            {
                // Skipped while the session is searching for tasks. Otherwise the session list is
                // read under a lock. Each task with no item yet gets one whose ID is its index in
                // the session list, and AutoPosition replaces that ID with its display index on
                // the next call.
                lock (Tasks)
                {
                    for (int i = 0; i < Tasks.Count; i++)
                    {
                        if (!Contains(Tasks[i]))
                        {
                            AddTask(i, Tasks[i], false);
                        }
                    }
                }
            }

            //Removing inactive notifications
            for (int i = notifications.Count - 1; i >= 0; i--)
            {
                if (notifications[i].Ui == null)
                {
                    notifications.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Stacks the main task, the tutorial, the header, the tasks and then the notifications
        /// top-down from a fixed offset, advancing y by each control's total height. A control is
        /// given a new target only when it is idle or when force is set. Force restarts every
        /// animation, for example after a collapse toggle. Controls still at opacity 0 first jump
        /// 100 units left of their slot, so they slide in while fading.
        /// </summary>
        private void AutoPosition(bool force)
        {
            float x = collapse ? -1000 : 0;
            // Fixed top offset: 20 + 3 + 60 + 10 = 93 plus one button height.
            float y = 20 + MainData.Size_button + 3 + 60 + 10;

            //Main task
            if (main_task.Control.Current_animation == null || force)
            {
                // The main task and the tutorial move straight to their slot over 1 unit of time
                // with ease-out, with no initial delay.
                if (main_task.Control.Opacity == 0)
                {
                    main_task.Control.Location_local = new(-100 + x, y);
                }

                Animation animation = AnimationPresets.Location(new(x, y), 1, Keyframe.EaseOut);
                animation.Add(AnimationPresets.Opacity(1, 1, Keyframe.EaseOut));
                main_task.Control.SetAnimation(animation);
            }

            // Heights are truncated to whole units as y accumulates, so positions stay on integer
            // rows.
            y += (int)main_task.Control.Size_local_total.Y;

            //Tutorials
            if (tutorial != null)
            {
                if (tutorial.Control.Current_animation == null || force)
                {
                    if (tutorial.Control.Opacity == 0)
                    {
                        tutorial.Control.Location_local = new(-100 + x, y);
                    }

                    Animation animation = AnimationPresets.Location(new(x, y), 1, Keyframe.EaseOut);
                    animation.Add(AnimationPresets.Opacity(1, 1, Keyframe.EaseOut));
                    tutorial.Control.SetAnimation(animation);
                }

                y += (int)tutorial.Control.Size_local_total.Y;
            }

            //Tasks
            if (label.Current_animation == null || force)
            {
                // The header width matches the first task button, or the main task button when
                // there are no tasks.
                if (tasks.Count > 0)
                {
                    label.Size_local = new Microsoft.Xna.Framework.Vector2(tasks[0].Control.Size_local.X, MainData.Size_button);
                }
                else
                {
                    label.Size_local = new Microsoft.Xna.Framework.Vector2(main_task.Control.Size_local.X, MainData.Size_button);
                }

                if (label.Opacity == 0)
                {
                    label.Location_local = new(-100 + x, y);
                }

                // The preset starts from the current position and opacity for 0.1. The added
                // keyframes then ease to the target slot and to full opacity over 1, so the header
                // moves just after the main task.
                Animation animation = AnimationPresets.Location(label.Location_local, 0.1f);
                animation.Add(AnimationPresets.Opacity(label.Opacity, 0.1f));
                animation.Keyframes[0].AddKeyframe(new Keyframe(new Microsoft.Xna.Framework.Vector2(x, y), Keyframe.EaseOut), 1f);
                animation.Keyframes[1].AddKeyframe(new Keyframe(1f, Keyframe.EaseOut), 1f);
                label.SetAnimation(animation);
            }

            y += (int)label.Size_local_total.Y;

            // Starts at 1, so task i is delayed by 0.1 × (i + 1), for example 0.1, 0.2 and 0.3 for
            // three tasks. The count keeps running into the notifications loop. With force, count
            // is reset to 0 before each use, so every delay is 0.
            int count = 1;
            for (int i = 0; i < tasks.Count; i++)
            {
                if (force)
                {
                    count = 0;
                }

                // Keeps each item's ID equal to its current display index. Close animations and
                // completion sounds use the ID as their stagger delay.
                tasks.Items[i].ID = i;

                // Closing or detached items get no new animation, but their height is still added
                // below, so their slot stays reserved.
                if ((tasks[i].Control.Current_animation == null || force) && !tasks[i].Control.Closing && tasks[i].Control.Ui != null)
                {
                    if (tasks[i].Control.Opacity == 0)
                    {
                        tasks[i].Control.Location_local = new(-100 + x, y);
                    }

                    Animation animation = AnimationPresets.Location(tasks[i].Control.Location_local, 0.1f * count);
                    animation.Add(AnimationPresets.Opacity(tasks[i].Control.Opacity, 0.1f * count));
                    animation.Keyframes[0].AddKeyframe(new Keyframe(new Microsoft.Xna.Framework.Vector2(x, y), Keyframe.EaseOut), 1f);
                    animation.Keyframes[1].AddKeyframe(new Keyframe(1f, Keyframe.EaseOut), 1f);
                    tasks[i].Control.SetAnimation(animation);
                }

                y += (int)tasks[i].Control.Size_local_total.Y;
                count++;
            }

            // Adds one content margin of spacing between the last task and the first notification.
            y += MainData.Margin_content;

            //Notifications
            for (int i = 0; i < notifications.Count; i++)
            {
                if (force)
                {
                    count = 0;
                }

                if ((notifications[i].Current_animation == null || force) && !notifications[i].Closing && notifications[i].Ui != null)
                {
                    if (notifications[i].Opacity == 0)
                    {
                        notifications[i].Location_local = new(-100 + x, y);
                    }

                    Animation animation = AnimationPresets.Location(notifications[i].Location_local, 0.1f * count);
                    animation.Add(AnimationPresets.Opacity(notifications[i].Opacity, 0.1f * count));
                    animation.Keyframes[0].AddKeyframe(new Keyframe(new Microsoft.Xna.Framework.Vector2(x, y), Keyframe.EaseOut), 1f);
                    animation.Keyframes[1].AddKeyframe(new Keyframe(1f, Keyframe.EaseOut), 1f);
                    notifications[i].SetAnimation(animation);
                }

                y += (int)notifications[i].Size_local_total.Y;
                count++;
            }
        }

        /// <summary>
        /// Reference search of the session list. It returns false when the task has left the list.
        /// </summary>
        private bool Valid(ITask task)
        {
            for (int i = 0; i < Tasks.Count; i++)
            {
                if (Tasks[i] == task)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reference search of the on-screen items, used to avoid creating a second item for a task
        /// that is already shown.
        /// </summary>
        private bool Contains(ITask task)
        {
            for (int i = 0; i < tasks.Count; i++)
            {
                if (tasks[i].Task == task)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tracks which countdown slowdown has already fired: 0 means none, 1 means capped to Fast,
        /// 2 means capped to Play. Update resets it to 0 when progress drops below 0.8.
        /// </summary>
        private byte speed_stop = 0;

        #region Tutorial
        /// <summary>
        /// Builds the tutorial's green button and hands it to the tutorial as its Control, so the
        /// tutorial can use it and AutoPosition can place it. It starts invisible so it slides in
        /// like the task buttons.
        /// </summary>
        private void AddTutorialUI()
        {
            ControlCollection content;
            Button button = ButtonPresets.GetGreen(ContentRectangle.Zero, Scene.Engine, out content);
            button.Margin_local = new(MainData.Margin_content);
            button.Opacity = 0;
            main_collection.Transfer(button);

            tutorial.Control = button;
            Floating.CityUI.AddNewAnimation(content, null);

            button.OnMouseStillTime += () =>
            {
                // The tooltip opens only when a tutorial exists and its previous tooltip is no
                // longer attached, so a held mouse does not stack duplicate tooltips.
                if (tutorial == null || (tutorial.Tooltip != null && tutorial.Tooltip.Main_control.Ui != null))
                {
                    return;
                }

                TooltipPreset tooltip = TooltipPreset.Get(Localization.GetMainMenu("tutorial") + " <!cicon_right> " + tutorial.Name, Scene.Engine, true);
                tooltip.add_nested = false;
                tutorial.FillTooltip(tooltip);

                tooltip.AddToControlAuto(button);
            };

            Label label = LabelPresets.GetBold(Localization.GetMainMenu("tutorial") + " <!cicon_right> " + tutorial.Name, Scene.Engine);
            label.horizontal_alignment = HorizontalAlignment.Left;
            label.vertical_alignment = VerticalAlignment.Stretch;
            label.Margin_local = new(MainData.Margin_content);
            content.Transfer(label);

            // Button width is the label's text width plus one margin on each side. Height is 1.5
            // button sizes, the same as task buttons.
            float width = label.GetSizeText.X + MainData.Margin_content * 2;
            button.Size_local = new(width, MainData.Size_button * 1.5f);
        }
        #endregion

        #region Tasks
        /// <summary>
        /// Creates one task button and its item, adds the item to tasks, and attaches an OnUpdate
        /// handler that refreshes the state text, colors and progress bars every frame. The main
        /// flag only tints the button. Content children are transferred in a fixed order, and
        /// MarkBonus later reads them by position: the optional CompanyTask marker, the header, the
        /// state, the pulsing background, then the two bar containers.
        /// </summary>
        private void AddTask(int id, ITask task, bool main)
        {
            ControlCollection content;
            Button button = ButtonPresets.GetGeneral(ContentRectangle.Zero, Scene.Engine, out content);
            button.Margin_local = new(MainData.Margin_content);
            button.OnMouseStillTime += () => { GetTaskTooltip(task, button); };
            button.Opacity = 0;
            main_collection.Transfer(button);
            // The item is created and added before the OnUpdate closure, which captures it to call
            // MarkBonus.
            Item item = new(id, task, button, content);
            tasks.Add(item);
            // Pressing the button hands selection to the task itself, with the session.
            button.OnButtonPress += () => { task.Select(Scene.Session); };

            if (main)
            {
                button.Color = LabelPresets.Color_link;
            }

            Image last = null;
            if (task is CompanyTask)
            {
                // A 4-unit-wide bottom-aligned marker, added only for CompanyTask. OnUpdate moves
                // it to the fraction given by the task's Last value.
                last = new Image(new ContentRectangle(0, 0, 4, 0, 1), MainData.Panel_empty) { vertical_alignment = VerticalAlignment.Bottom, Color = LabelPresets.Color_positive * 0.25f };
                content.Transfer(last);
            }

            Label header = LabelPresets.GetBold(task.Header, Scene.Engine);
            header.horizontal_alignment = HorizontalAlignment.Left;
            header.vertical_alignment = VerticalAlignment.Stretch;
            header.Margin_local = new(MainData.Margin_content);
            content.Transfer(header);

            Label state = LabelPresets.GetDefault(task.State, Scene.Engine);
            state.horizontal_alignment = HorizontalAlignment.Right;
            state.vertical_alignment = VerticalAlignment.Stretch;
            state.Margin_local = new(MainData.Margin_content);
            content.Transfer(state);

            // Width is the header text plus 1.5 × the state text plus four margins. For example, a
            // 120 header, a 40 state and a margin of 5 give 120 + 60 + 20 = 200. MarkBonus uses
            // the same formula after it lengthens the header.
            float width = header.GetSizeText.X + state.GetSizeText.X * 1.5f + MainData.Margin_content * 4;
            button.Size_local = new(width, MainData.Size_button * 1.5f);

            // Pulsing background: opacity goes from 0.5 to 0.25 and back, 1.5 each way, on a loop.
            Image progress = new(ContentRectangle.Stretched, MainData.Panel_highlight) { Opacity = 0.5f };
            content.Transfer(progress);
            Animation animation = AnimationPresets.Opacity(0.25f, 1.5f, Keyframe.EaseInOut);
            animation.Keyframes[0].AddKeyframe(new(0.5f, Keyframe.EaseInOut), 1.5f);
            animation.loop = true;
            progress.SetAnimation(animation);

            // A scissored container that reveals the progress fill from the left. Its -10 margin
            // extends it past the button edges. The fill inside is offset by the negated margin,
            // so it lines up with the button origin and has the full button size. Only the
            // container's width changes with progress.
            ControlContainer trim = new(ContentRectangle.Zero)
            {
                vertical_alignment = VerticalAlignment.Bottom,
                Size_local = new(30, 0),
                Margin_local = new(-10),
                Use_scissors = true
            };
            content.Transfer(trim);
            // Countdown tasks (UnlockCountryTask and CityTimerTask) fill in the negative color,
            // and all other tasks in the positive color.
            progress = new(ContentRectangle.Zero, MainData.Panel_highlight)
            {
                Color = (task is UnlockCountryTask || task is CityTimerTask) ? LabelPresets.Color_negative : LabelPresets.Color_positive,
                Opacity = 0,
                Location_local = new(-trim.Margin_local.left, -trim.Margin_local.top),
                Size_local = button.Size_local
            };
            progress.SetAnimation(AnimationPresets.Opacity(1, 1));
            trim.TransferContent(progress);

            ControlContainer trim_bonus = new(ContentRectangle.Zero)
            {
                vertical_alignment = VerticalAlignment.Bottom,
                Size_local = new(30, 0),
                Margin_local = new(-10),
                Use_scissors = true
            };
            content.Transfer(trim_bonus);
            // The bonus fill is drawn at zoom 4, so its offset and size are divided by 4 to cover
            // the same area as the main fill.
            Image progress_bonus = new(ContentRectangle.Zero, MainData.Panel_highlight)
            {
                Color = new Microsoft.Xna.Framework.Color(26, 41, 255),
                Opacity = 0,
                Zoom_local = 4,
                Location_local = new Microsoft.Xna.Framework.Vector2(-trim.Margin_local.left, -trim.Margin_local.top) / 4,
                Size_local = button.Size_local / 4
            };
            progress_bonus.SetAnimation(AnimationPresets.Opacity(1, 1));
            trim_bonus.TransferContent(progress_bonus);

            // Runs every frame while the button is attached and recomputes the visuals from the
            // task's current progress p. For tasks that are not countdowns, p ≥ 2 shows both bars
            // full, and 1 ≤ p < 2 shows a full main bar with the bonus bar at p − 1. Countdown
            // tasks show p clamped to 1 and blink as they near their limit.
            button.OnUpdate += () =>
            {
                if (last != null)
                {
                    if (task is CompanyTask c)
                    {
                        // Centers the marker on the Last fraction and clamps it inside the
                        // content. For example, with a width of 200, Last 0.5 and a marker width
                        // of 4, x is 98.
                        float x = content.Size_local.X * (float)c.Last - last.Size_local.X / 2;
                        last.Location_local = new(
                            Math.Clamp(x, 0, content.Size_local.X - last.Size_local.X),
                            0);
                    }
                }

                state.Text = task.State;
                // The fills follow the button size, because MarkBonus can widen the button after
                // creation.
                progress.Size_local = button.Size_local;
                progress_bonus.Size_local = progress.Size_local / 4;
                float p = task.Progress;

                if (p >= 2 && task is not UnlockCountryTask && task is not CityTimerTask)
                {
                    state.Color = LabelPresets.Color_positive;
                    button.Color = LabelPresets.Color_link;
                    // Width is the button width minus the container's negative margin width, so
                    // the scissor shows the whole fill including the overhang.
                    trim.SetAnimation(AnimationPresets.Size(new(-trim.Margin_local.Width + button.Size_local.X), 0.2f));
                    trim_bonus.SetAnimation(AnimationPresets.Size(new(-trim.Margin_local.Width + button.Size_local.X), 0.2f));
                }
                else if (p >= 1 && task is not UnlockCountryTask && task is not CityTimerTask)
                {
                    // MarkBonus is called every frame in this band, but its own flag makes it
                    // change the header only once.
                    if (task.Bonus)
                    {
                        item.MarkBonus();
                    }

                    state.Color = LabelPresets.Color_positive;
                    button.Color = LabelPresets.Color_positive;
                    trim.SetAnimation(AnimationPresets.Size(new(-trim.Margin_local.Width + button.Size_local.X), 0.2f));

                    p--;
                    // Shows the excess over 1 on the bonus bar. For example, p = 1.5 on a 200-wide
                    // button gives a width of 10 + 200 × 0.5 × 0.98 = 108.
                    trim_bonus.SetAnimation(AnimationPresets.Size(new(-trim.Margin_local.left + button.Size_local.X * (p * 0.98f)), 0.2f));
                }
                else if (task is UnlockCountryTask || task is CityTimerTask)
                {
                    // Countdown bars are capped at full width, with no 0.98 scaling and no bonus
                    // bar.
                    if (p > 1)
                    {
                        p = 1;
                    }

                    state.Color = LabelPresets.Color_negative;
                    // Same thresholds and sine frequencies as Update's screen warning, so the
                    // button color pulses in step with the overlay. This only happens when losing
                    // is enabled.
                    if (task.Progress >= 0.9f && Scene.Settings.Can_lose)
                    {
                        float t = (float)Math.Sin(Scene.Engine.Metrics.Time_played.TotalSeconds * 10) * 0.5f + 0.5f;
                        button.Color = Microsoft.Xna.Framework.Color.Lerp(LabelPresets.Color_link, LabelPresets.Color_negative, t);
                    }
                    else if (task.Progress >= 0.8f && Scene.Settings.Can_lose)
                    {
                        float t = (float)Math.Sin(Scene.Engine.Metrics.Time_played.TotalSeconds * 5) * 0.5f + 0.5f;
                        button.Color = Microsoft.Xna.Framework.Color.Lerp(LabelPresets.Color_link, LabelPresets.Color_negative, t);
                    }
                    else
                    {
                        button.Color = LabelPresets.Color_link;
                    }

                    trim_bonus.SetAnimation(AnimationPresets.Size(Microsoft.Xna.Framework.Vector2.Zero, 0.2f));
                    trim.SetAnimation(AnimationPresets.Size(new(-trim.Margin_local.left + button.Size_local.X * p), 0.2f));
                }
                else
                {
                    button.Color = LabelPresets.Color_link;
                    trim_bonus.SetAnimation(AnimationPresets.Size(Microsoft.Xna.Framework.Vector2.Zero, 0.2f));
                    // In this branch p is below 1, so the 0.98 factor keeps an unfinished bar
                    // visibly short of full width.
                    trim.SetAnimation(AnimationPresets.Size(new(-trim.Margin_local.left + button.Size_local.X * (p * 0.98f)), 0.2f));
                }
            };
        }

        /** Tootip task info **/
        private void GetTaskTooltip(ITask task, IControl parent)
        {
            // The tooltip starts with the task header, the task fills in its own details, and the
            // tooltip is attached to the right of the button.
            TooltipPreset content = TooltipPreset.Get(task.Header, Scene.Engine);
            task.AddInfo(content, Scene);
            content.AddToControlRight(parent);
        }

        /** MAIN TASK **/
        private void GetMainTask()
        {
            // With no main task in the session, nothing is created and main_task keeps its
            // previous value.
            if (Tasks.Main_task == null)
            {
                return;
            }
            AddTask(0, Tasks.Main_task, true);
            main_task = tasks.TakeLast();
        }

        /// <summary>
        /// Links one task to its button and content collection. ID holds the display index that
        /// AutoPosition assigns, and close animations and completion sounds use it as a delay.
        /// </summary>
        private class Item
        {
            public int ID;
            public ITask Task { get; private set; }
            public IControl Control { get; private set; }

            public ControlCollection Content { get; private set; }
            private bool bonus = false;

            public Item(int id, ITask task, IControl control, ControlCollection content)
            {
                this.ID = id;
                this.Task = task;
                this.Control = control;
                this.Content = content;
            }

            /// <summary>
            /// Appends the colored bonus tag to the label at content position 1 once, then resizes
            /// the button with the same width formula as AddTask, measured with the label at
            /// position 2. Later calls return at once.
            /// </summary>
            public void MarkBonus()
            {
                if (bonus)
                {
                    return;
                }

                bonus = true;

                Label header = Content[1] as Label;
                Label state = Content[2] as Label;

                header.Text += " <!#" + JALVOTRO.Utility.ColorUtility.GetHex(LabelPresets.Color_positive) + "><!cicon_fast> " + Localization.GetTasks("bonus");

                float width = header.GetSizeText.X + state.GetSizeText.X * 1.5f + MainData.Margin_content * 4;
                Control.Size_local = new(width, MainData.Size_button * 1.5f);
            }

            /// <summary>
            /// Sets the close animation that CloseWithAnimation will play, picked by the final
            /// progress. Every variant holds for 0.1 × ID first, so lower rows close one after
            /// another. Keyframe lists 0, 1 and 2 are opacity, location and color, in the order
            /// they were added.
            /// </summary>
            public void AddCloseAnimation(GameWorld.Session session)
            {
                Animation animation;

                // Progress of 2 or more: fade out, slide right to x = 200, turn positive, and
                // start the content effect with the link color.
                if (Task.Progress >= 2)
                {
                    animation = AnimationPresets.Opacity(Control.Opacity, 0.1f * ID);
                    animation.Add(AnimationPresets.Location(Control.Location_local, 0.1f * ID));
                    animation.Add(AnimationPresets.Color(Microsoft.Xna.Framework.Color.White, 0.1f * ID));
                    animation.Keyframes[0].AddKeyframe(new(0f, Keyframe.EaseOut), 1f);
                    animation.Keyframes[1].AddKeyframe(new(new Microsoft.Xna.Framework.Vector2(200, Control.Location_local.Y), Keyframe.EaseOut), 1f);
                    animation.Keyframes[2].AddKeyframe(new(LabelPresets.Color_positive, Keyframe.EaseOut), 0.5f);
                    Floating.CityUI.AddNewAnimation(Content, LabelPresets.Color_link);
                    Control.SetCloseAnimation(animation);
                }
                else if (Task.Progress >= 1 || Task is UnlockCountryTask)
                {
                    // Done, or any UnlockCountryTask: the same slide right with the positive
                    // color, but the content effect gets no color.
                    animation = AnimationPresets.Opacity(Control.Opacity, 0.1f * ID);
                    animation.Add(AnimationPresets.Location(Control.Location_local, 0.1f * ID));
                    animation.Add(AnimationPresets.Color(Microsoft.Xna.Framework.Color.White, 0.1f * ID));
                    animation.Keyframes[0].AddKeyframe(new(0f, Keyframe.EaseOut), 1f);
                    animation.Keyframes[1].AddKeyframe(new(new Microsoft.Xna.Framework.Vector2(200, Control.Location_local.Y), Keyframe.EaseOut), 1f);
                    animation.Keyframes[2].AddKeyframe(new(LabelPresets.Color_positive, Keyframe.EaseOut), 0.5f);
                    Floating.CityUI.AddNewAnimation(Content, null);
                    Control.SetCloseAnimation(animation);
                }
                else
                {
                    // Unfinished: slide left to x = -100 and flash the negative color over a
                    // shorter 0.25. This also applies to an unfinished CityTimerTask, which
                    // GetTasks counts as neither done nor failed.
                    animation = AnimationPresets.Opacity(Control.Opacity, 0.1f * ID);
                    animation.Add(AnimationPresets.Location(Control.Location_local, 0.1f * ID));
                    animation.Add(AnimationPresets.Color(Microsoft.Xna.Framework.Color.White, 0.1f * ID));
                    animation.Keyframes[0].AddKeyframe(new(0f, Keyframe.EaseOut), 1f);
                    animation.Keyframes[1].AddKeyframe(new(new Microsoft.Xna.Framework.Vector2(-100, Control.Location_local.Y), Keyframe.EaseOut), 1f);
                    animation.Keyframes[2].AddKeyframe(new(LabelPresets.Color_negative, Keyframe.EaseOut), 0.25f);
                    Floating.CityUI.AddNewAnimation(Content, LabelPresets.Color_negative);
                    Control.SetCloseAnimation(animation);
                }
            }
        }
        #endregion
        #endregion
    }
}
