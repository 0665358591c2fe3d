/*
 * Runs a removal mode. The bought road nearest the mouse is previewed as a hovered Connection, a
 * select press toggles it into the selected list, and accept sells every road user along the
 * selected links with one CommandSellRoad. A Connection starts from one link, walks that link's
 * users from End_a to make preview segments, and extends through ends with one or two bought
 * neighbours into further links. Previews with line ID 1 belong to a selected Connection, and
 * DestroyHover keeps those. Closing with save stores the selection in the static buffer, which the
 * next instance reads once in its constructor.
 */
using System;
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;
using Xna = Microsoft.Xna.Framework.Graphics;

namespace IXVIRO.UI
{
    public class RemoveModeAction : IOverrideAction
    {
        /// <summary>
        /// Holds a count, then the End_a.Road flag and ID of each selected connection's first link;
        /// LoadState consumes it and resets it to null, so a saved selection is restored at most
        /// once.
        /// </summary>
        public static byte[] last;
        private class Connection
        {
            public GrowArray<RoadBuildPreviewUser> items;
            public GrowArray<RoadLink> links;
            /// <summary>
            /// A lone link with no segments still gets a zero-length preview at End_a, so every
            /// Connection has an items[0] for DestroyHover to read.
            /// </summary>
            public Connection(RoadLink link, GameScene scene)
            {
                links = new(8);
                items = new(8);
                GenerateItems(link, scene);
                if(links.Count == 1 && items.Count == 0)
                    items.Add(new RoadBuildPreviewUser(link.End_a.Location, link.End_a.Location, scene, 0));
            }
            public void Destroy(GameScene scene)
            {
                for(int i = 0; i < items.Count; i++)
                    items[i].Destroy(scene);
                items.Clear();
                links.Clear();
            }
            void GenerateItems(RoadLink link, GameScene scene)
            {
                AddLink(link, scene);
                TryAddSurroundingLinks(link.End_a, scene);
                TryAddSurroundingLinks(link.End_b, scene);
            }
            /// <summary>
            /// Extends only through ends that no city owns and that have exactly two bought
            /// neighbours, or one when the end's link has no End_b. Each bought neighbour whose
            /// link is not yet in links gets a segment, and its whole link is added; the
            /// links.Contains check keeps the recursion from revisiting a link.
            /// </summary>
            void TryAddSurroundingLinks(RoadUser user, GameScene scene)
            {
                if(user == null || user.City != null)
                    return;
                int count = 0;
                for(int i = 0; i < user.Connections.Length; i++) {
                    if(user.Connections[i].User.bought)
                        count++;
                }
                if(count == 2 || (count == 1 && user.Link.End_b == null))
                    for(int i = 0; i < user.Connections.Length; i++) {
                        if(user.Connections[i].User.bought && !links.Contains(user.Connections[i].User.Link)) {
                            items.Add(new RoadBuildPreviewUser(user.Location, user.Connections[i].User.Location, scene, 0));
                            GenerateItems(user.Connections[i].User.Link, scene);
                        }
                    }
            }
            void AddLink(RoadLink link, GameScene scene)
            {
                links.Add(link);
                // A link with no End_b and at most one user has no segments to preview.
                if(link.End_b == null && link.Users <= 1)
                    return;
                AddFurther(link.End_a, link.End_a, scene);
            }
            void AddFurther(RoadUser current, RoadUser last, GameScene scene)
            {
                for(int i = 0; i < current.Connections.Length; i++) {
                    // Follows only bought, removable users on the same link, never back to the
                    // previous user or to End_a, so the walk moves one way and stops where removal
                    // is refused.
                    if(current.Connections[i].User.Link == current.Link && current.Connections[i].User != last && current.Connections[i].User != current.Link.End_a && current.Connections[i].User.bought && current.Connections[i].User.CanRemove(scene.Session.Player, scene)) {
                        items.Add(new RoadBuildPreviewUser(current.Location, current.Connections[i].User.Location, scene, 0));
                        AddFurther(current.Connections[i].User, current, scene);
                    }
                }
            }
        }
        GameScene scene;
        bool finished;
        Panel main_panel;
        Grid main_grid;
        long price;
        /// <summary>
        /// The Connection under the mouse; once it is selected it is also an entry of connections,
        /// and its items are at line ID 1.
        /// </summary>
        Connection hover;
        GrowArray<Connection> connections;
        /// <summary>
        /// GetMainControl must run first, because GetStats and GetButtons place their controls into
        /// the main_grid it creates.
        /// </summary>
        public RemoveModeAction(bool road, GameScene scene)
        {
            this.scene = scene;
            GetMainControl();
            GetStats();
            GetButtons();
            connections = new(8);
            main_panel.OnMouseActionPress += () => scene.UI.MoveToTop(main_panel);
            LoadState();
            main_panel.TryUpdateSize();
        }
        public void Update()
        {
            if(finished)
                return;
            // Re-attaches the panel whenever it has been removed from the UI while the mode is
            // still active.
            if(main_panel.Ui == null)
                scene.UI.AddControl(main_panel);
            bool was_hover = hover != null;
            UpdateHover();
            if(was_hover && hover == null)
                PointerControl.Set(PointerControl.PointerType.Default);
            else if(!was_hover && hover != null)
                PointerControl.Set(PointerControl.PointerType.Hand);
            if(Hotkeys.AcceptPressed() && !Main.BlockInput()) {
                if(CanRemove())
                    Remove();
                else
                    MainData.Sound_error.Play(1);
                return;
            }
            if(Hotkeys.SelectPressed(true) && !Main.BlockInput() && !scene.MouseOnUI()) {
                TryAddConnection();
                return;
            }
        }
        public bool Finished() => finished;
        public void Close() => Close(true);
        /// <summary>
        /// SaveState runs before Clear because it reads connections, which Clear destroys; finished
        /// is set last because Clear does nothing once it is true.
        /// </summary>
        public void Close(bool save)
        {
            if(finished)
                return;
            if(save)
                SaveState();
            Clear();
            hover?.Destroy(scene);
            main_panel.CloseWithAnimation(true);
            main_panel.Mouse_visible = false;
            finished = true;
            PointerControl.Set(PointerControl.PointerType.Default);
        }
        public void Clear()
        {
            if(finished)
                return;
            DestroyConnections();
        }
        public void SaveState()
        {
            SavingStream stream = new(16);
            stream += connections.Count;
            for(int i = 0; i < connections.Count; i++) {
                // Only one End_a per connection is stored, and loading rebuilds the connection
                // from that user's link. LinksTheSame sorts links by ID in place, so this may be
                // the lowest-ID link.
                stream += connections[i].links[0].End_a.Road;
                stream += connections[i].links[0].End_a.ID;
            }
            last = stream.GetBytes();
        }
        void LoadState()
        {
            if(last == null)
                return;
            ReadingStream stream = new(last);
            last = null;
            int amount = stream;
            for(int j = 0; j < amount; j++) {
                // The flag is read before the ID, matching the write order; true picks Roads and
                // false picks Rails.
                RoadUser user = stream ? scene.Roads[stream] : scene.Rails[stream];
                // An entry that no longer resolves, or can no longer be removed, ends loading,
                // which drops that entry and every later one.
                if(user == null || !user.CanRemove(scene.Session.Player, scene))
                    return;
                hover = new(user.Link, scene);
                // Passing destroy as false keeps a duplicate entry from toggling off an earlier
                // one; DestroyHover then destroys the hover only if it was not added.
                TryAddConnection(false);
                DestroyHover();
            }
        }
        void UpdateHover()
        {
            DVector mouse = CreateNewRoadAction.GetMousePosition(scene);
            // The search radius is Min_distance plus 0.05, because new decimal(5, 0, 0, false, 2)
            // is 5 scaled by 10^-2.
            RoadUser user = scene.Chunks.GetClosestBoughtRoad(mouse, CreateNewRoadAction.Min_distance + new decimal(5, 0, 0, false, 2));
            if(user == null || !user.CanRemove(scene.Session.Player, scene)) {
                DestroyHover();
                return;
            }
            // Keeps the current hover while the mouse stays over any of its links, so its previews
            // are not rebuilt every frame.
            if(hover != null && hover.links.Contains(user.Link))
                return;
            DestroyHover();
            hover = new(user.Link, scene);
        }
        void DestroyHover()
        {
            // Line ID 1 marks previews that a selected Connection owns, so they are kept and only
            // the reference is dropped.
            if(hover == null || hover.items[0].Line_id == 1) {
                hover = null;
                return;
            }
            hover.Destroy(scene);
            hover = null;
        }
        void DestroyConnections()
        {
            for(int i = 0; i < connections.Count; i++)
                connections[i].Destroy(scene);
            connections.Clear();
        }
        void TryAddConnection(bool destroy = true)
        {
            if(hover == null)
                return;
            for(int i = 0; i < connections.Count; i++) {
                // Selecting a set of links that is already selected removes that selection and its
                // previews, which makes select a toggle.
                if(LinksTheSame(connections[i])) {
                    if(!destroy)
                        return;
                    connections[i].Destroy(scene);
                    connections.RemoveAt(i);
                    DestroyHover();
                    return;
                }
            }
            // Marks the previews as selected, so DestroyHover stops destroying them; hover keeps
            // pointing at the now-selected Connection.
            for(int i = 0; i < hover.items.Count; i++)
                hover.items[i].SetLineID(1);
            connections.Add(hover);
        }
        /// <summary>
        /// Two connections match when they hold the same links in any order; both lists are sorted
        /// by ID in place before the comparison.
        /// </summary>
        bool LinksTheSame(Connection connection)
        {
            if(hover.links.Count != connection.links.Count)
                return false;
            hover.links.Sort((a, b) => a.ID < b.ID);
            connection.links.Sort((a, b) => a.ID < b.ID);
            for(int i = 0; i < hover.links.Count; i++)
                if(hover.links[i] != connection.links[i])
                    return false;
            return true;
        }
        void GetMainControl()
        {
            // A 650×200 panel at the bottom centre; it opens by fading in while rising by
            // Margin_content, and closes by fading out back to its original local location.
            main_panel = new(new(0, 200, 650, 200), MainData.Panel_general_back);
            main_panel.horizontal_alignment = HorizontalAlignment.Center;
            main_panel.vertical_alignment = VerticalAlignment.Bottom;
            main_panel.use_multi_texture = true;
            main_panel.Effect = MainData.Shader_overlay_with_back.Effect;
            Animation animation = AnimationPresets.Opacity(1, 0.2f);
            animation.Add(AnimationPresets.Location(new(0, -MainData.Margin_content), 0.2f));
            main_panel.SetAnimation(animation);
            animation = AnimationPresets.Opacity(0, 0.2f);
            animation.Add(AnimationPresets.Location(main_panel.Location_local, 0.2f));
            main_panel.SetCloseAnimation(animation);
            // The rows are a header, where the title and the right-aligned close button share one
            // cell, then a spacer, then main_grid filling the rest.
            Grid grid = new(ContentRectangle.Stretched, 1, 3, SizeType.Weight);
            grid.Margin_local = new(MainData.Margin_content_items);
            grid.SetRow(0, SizeType.Pixels, MainData.Size_button);
            grid.SetRow(1, SizeType.Pixels, MainData.Margin_content_items);
            main_panel.TransferContent(grid);
            Label title = LabelPresets.GetBold("<!cicon_dozer:36> " + Localization.GetInfrastructure("remove_mode"), scene.Engine);
            title.Margin_local = new(MainData.Margin_content);
            grid.Transfer(title, 0, 0, 1, 1);
            ButtonItem button_close = ButtonPresets.IconClose(new(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_close, scene.Engine);
            button_close.Control.horizontal_alignment = HorizontalAlignment.Right;
            grid.Transfer(button_close.Control, 0, 0, 1, 1);
            GeneralTooltips.AttachCloseRight(button_close.Control, scene.Engine);
            button_close.Control.OnButtonPress += Close;
            // The rows of main_grid are the info area, a spacer and the button row; GetStats fills
            // row 0 and GetButtons fills row 2.
            main_grid = new(ContentRectangle.Stretched, 1, 3, SizeType.Weight);
            main_grid.Margin_local = new(MainData.Margin_content_items);
            main_grid.SetRow(1, SizeType.Pixels, MainData.Margin_content_items);
            main_grid.SetRow(2, SizeType.Pixels, MainData.Size_button);
            grid.Transfer(main_grid, 0, 2, 1, 1);
            Panel stat_info = new(ContentRectangle.Stretched, MainData.Panel_general);
            stat_info.use_multi_texture = true;
            main_grid.Transfer(stat_info, 0, 0, 1, 1);
            scene.UI.AddControl(main_panel);
            // A close hotkey pressed while the mouse acts on the panel ends the mode through the
            // scene.
            main_panel.OnMouseActionPress += () => {
                if(Hotkeys.UIClosePressed())
                    scene.SetOverrideAction(null);
            };
        }
        void GetButtons()
        {
            Grid children = new(ContentRectangle.Stretched, 3, 1, SizeType.Weight);
            children.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
            main_grid.Transfer(children, 0, 2, 1, 1);
            Button clear = ButtonPresets.TextClose(ContentRectangle.Stretched, Localization.GetStats("clear"), scene.Engine).Control;
            clear.OnButtonPress += Clear;
            children.Transfer(clear, 0, 0, 1, 1);
            Button create = ButtonPresets.TextGreen(ContentRectangle.Stretched, Localization.GetGeneral("remove"), scene.Engine).Control;
            create.OnButtonPress += Remove;
            children.Transfer(create, 2, 0, 1, 1);
            // Both button states are refreshed on each update while the buttons are attached to a
            // UI, and both need at least one selected connection.
            create.OnUpdate += () => {
                if(create.Ui == null)
                    return;
                clear.Enabled = CanClear();
                create.Enabled = CanRemove();
            };
        }
        bool CanClear() => connections.Count > 0;
        bool CanRemove() => CanClear();
        /// <summary>
        /// Closes without saving, so the sold selection is not restored the next time the mode
        /// opens.
        /// </summary>
        void Remove()
        {
            if(!CanRemove())
                return;
            GrowArray<RoadUser> items = new(8);
            for(int i = 0; i < connections.Count; i++)
                for(int k = 0; k < connections[i].links.Count; k++)
                    AddRemoveItems(items, connections[i].links[k]);
            scene.Session.Commands.Add(new CommandSellRoad(scene.Session.Player, items.ToArray()));
            MainData.Sound_sell.Play(1);
            Close(false);
        }
        void AddRemoveItems(GrowArray<RoadUser> items, RoadLink link)
            => AddFurther(items, link.End_a, link.End_a);
        /// <summary>
        /// Collects every bought user along the link from End_a, using the same walk as the preview
        /// but without the CanRemove filter.
        /// </summary>
        void AddFurther(GrowArray<RoadUser> items, RoadUser current, RoadUser last)
        {
            items.Add(current);
            for(int i = 0; i < current.Connections.Length; i++) {
                if(current.Connections[i].User.Link == current.Link && current.Connections[i].User != last && current.Connections[i].User != current.Link.End_a && current.Connections[i].User.bought)
                    AddFurther(items, current.Connections[i].User, current);
            }
        }
        void GetStats()
        {
            Panel back = new(ContentRectangle.Stretched, MainData.Panel_empty);
            // Black at 10% opacity sits behind the controls text, which wraps at 600 and is
            // centred.
            back.Color = Color.Black * 0.1f;
            main_grid.Transfer(back, 0, 0, 1, 1);
            LongText text = LabelPresets.GetText(Localization.GetInfo("remove_mode_controls"), scene.Engine, 600);
            text.horizontal_alignment = HorizontalAlignment.Center;
            text.custom = LongText.Custom.Center_alignment;
            back.TransferContent(text);
        }
    }
}
