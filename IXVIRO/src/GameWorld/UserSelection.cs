/*
 * Keeps track of the floating panels opened over the game world and of the map object under the
 * mouse. Update drops panels whose control has lost its Ui, recomputes Hover from the map's
 * collision list, and selects the hovered object when the select hotkey fires. AddUI places a new
 * panel in one of two ways: it takes over the spot of the newest unpinned panel, closing that
 * panel, or it searches remembered and fixed spots for one that does not overlap. Every panel
 * closed through RemoveUI pushes its location onto positions_history, and placement pops from
 * there. GetData and SetData write and read panels, pinned flags and that history in the same
 * order.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI.Floating;
using JALVOTRO.UI;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld
{
    public class UserSelection
    {
        GameScene scene;
        /// <summary>
        /// Cached from scene.UI at construction; new panels are added to it and its control size
        /// bounds placement and clamping.
        /// </summary>
        UIHandler ui;

        /// <summary>
        /// Set by GetHover on every Update; null while the mouse is over UI or nothing on the map
        /// is hit.
        /// </summary>
        public IStaticUser Hover { get; private set; }
        /// <summary>
        /// Pressing a panel reorders it in this list, and the reverse loops below (GetTrack,
        /// GetRename, position reuse) favour later entries.
        /// </summary>
        public GrowArray<IFloatUI> Floaters { get; private set; }

        public UserSelection(GameScene scene)
        {
            this.scene = scene;

            ui = scene.UI;

            Floaters = new GrowArray<IFloatUI>(8);
            positions_history = new GrowArray<Vector2>(8);
        }

        public CityUI? GetCityUI()
        {
            for (int i = 0; i < Floaters.Count; i++)
                if (Floaters[i] is CityUI cui)
                    return cui;

            return null;
        }

        public void Update()
        {
            // Walks backwards so RemoveAt does not skip the entry after a removed one. Entries
            // dropped here bypass RemoveUI, so their location is not pushed onto
            // positions_history.
            for (int i = Floaters.Count - 1; i >= 0; i--)
            {
                if (Floaters[i].Main_control.Ui == null)
                    Floaters.RemoveAt(i);
            }

            GetHover();

            if (Hotkeys.SelectPressed(true) && Hover != null)
            {
                // Selection only happens with no scene action or a world-edit action active.
                if (scene.Action == null || scene.Action is UI.WorldEditAction)
                    Hover.Select(scene);
            }
        }

        /// <summary>
        /// Panels stay in Floaters; they only fade out and stop taking mouse input until
        /// EnableFloaters reverses both.
        /// </summary>
        public void DisableFloaters()
        {
            for (int i = 0; i < Floaters.Count; i++)
            {
                Floaters[i].Main_control.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
                Floaters[i].Main_control.Mouse_visible = false;
            }
        }
        public void EnableFloaters()
        {
            for (int i = 0; i < Floaters.Count; i++)
            {
                Floaters[i].Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                Floaters[i].Main_control.Mouse_visible = true;
            }
        }

        /// <summary>
        /// Kept apart from IsSelected(Company) because both WealthUI and CompanyUI carry a Company;
        /// each method matches only its own panel type.
        /// </summary>
        public bool IsSelectedWealth(Company company)
        {
            for (int i = 0; i < Floaters.Count; i++)
            {
                if (Floaters[i] is WealthUI wui && wui.Company == company)
                    return true;
            }

            return false;
        }
        public bool IsSelected(Company company)
        {
            for (int i = 0; i < Floaters.Count; i++)
            {
                if (Floaters[i] is CompanyUI wui && wui.Company == company)
                    return true;
            }

            return false;
        }
        public bool IsSelected(Country country)
        {
            for (int i = 0; i < Floaters.Count; i++)
            {
                if (Floaters[i] is CountryUI wui && wui.Country == country)
                    return true;
            }

            return false;
        }

        public bool IsSelected(Line line)
        {
            for (int i = 0; i < Floaters.Count; i++)
            {
                if (Floaters[i] is RouteUI rui && rui.Line == line)
                    return true;
            }

            return false;
        }
        public bool IsSelected(Hub hub)
        {
            for (int i = 0; i < Floaters.Count; i++)
            {
                if (Floaters[i] is HubUI hui && hui.Hub == hub)
                    return true;
            }

            return false;
        }

        public bool IsSelected(IUser? user)
        {
            // Panels with no User exist (viewport, company and similar panels), so without this
            // check a null argument would match them.
            if (user == null)
                return false;

            for (int i = 0; i < Floaters.Count; i++)
            {
                if (Floaters[i].User == user)
                    return true;
            }

            return false;
        }

        public bool HasUnpinnedFloaters()
        {
            for (int i = 0; i < Floaters.Count; i++)
                if (!Floaters[i].Pinned)
                    return true;

            return false;
        }
        /// <summary>
        /// Scans from the end, so the latest panel bound to a user wins.
        /// </summary>
        public IUser? GetTrack()
        {
            for (int i = Floaters.Count - 1; i >= 0; i--)
                if (Floaters[i].User != null)
                    return Floaters[i].User;

            return null;
        }
        /// <summary>
        /// The company argument is an id compared against the vehicle's Company.
        /// </summary>
        public VehicleBaseUser? GetRename(ushort company)
        {
            for (int i = Floaters.Count - 1; i >= 0; i--)
            {
                if (Floaters[i].User is VehicleBaseUser vbu && vbu.Company == company)
                    return vbu;
            }

            return null;
        }

        /// <summary>
        /// Each removal pushes the closed panel's location onto positions_history.
        /// </summary>
        public void CloseUnpinnedFloaters()
        {
            for (int i = Floaters.Count - 1; i >= 0; i--)
            {
                if (!Floaters[i].Pinned)
                    RemoveUI(i);
            }
        }
        public void CloseFloaters()
        {
            for (int i = Floaters.Count - 1; i >= 0; i--)
                RemoveUI(i);
        }

        /// <summary>
        /// Stack of locations of closed panels: RemoveUI pushes, TakeLast pops. Saved with the game
        /// and discarded on load if it holds more than 100 entries.
        /// </summary>
        GrowArray<Vector2> positions_history;

        public void AddUI(IFloatUI floater)
        {
            // Vehicle panels replace the newest unpinned panel that is not a RouteUI, and other
            // panels replace the newest unpinned panel of any kind. Either way the old panel is
            // closed and its location is reused.
            var position = floater.User is VehicleBaseUser ? GetLastUnpinnedFloaterPositionForVehicle() : GetLastUnpinnedFloaterPosition();
            // Vector2.Zero serves as "no position", so a reused location of exactly (0,0) also
            // falls through to the search.
            if (position == Vector2.Zero)
                position = GetFloaterPosition(floater);

            if (float.IsNaN(position.X) || float.IsNaN(position.Y))
                position = default;

            // The panel joins Floaters only after its position was chosen, so the collision search
            // never tests it against itself.
            ui.AddControl(floater.Main_control);
            Floaters.Add(floater);

            // Two press handlers are attached: this one reorders Floaters, the one at the end
            // raises the control in the UI.
            floater.Main_control.OnMouseActionPress += () => Floaters.MoveToBottom(floater);
            var anim = AnimationPresets.Opacity(1, 0.2f);
            floater.Main_control.SetAnimation(anim);

            floater.Main_control.Location = position;

            // Clamped after the location is set, then the panel may adjust its own location.
            ControlPlacement.ClampToScreen(floater.Main_control, (int)ui.controls.Size.X, (int)ui.controls.Size.Y);

            floater.SetPreferredLocation();

            floater.Main_control.OnMouseActionPress += () => { ui.MoveToTop(floater.Main_control); };
        }

        /// <summary>
        /// Tries candidates in order: popped history entries, the right edge centred vertically,
        /// the left edge centred vertically, then the spots left and right of each open panel at
        /// its Y. Example: with a screen 1920×1080, a panel 400×300 and a margin of 10, the right
        /// slot is (1920−400−10, 540−150) = (1510, 390). If nothing fits, the last candidate tried
        /// is returned even though it overlaps.
        /// </summary>
        Vector2 GetFloaterPosition(IFloatUI floater)
        {
            Vector2 pos = Vector2.Zero;
            while (positions_history.Count > 0)
            {
                // A popped entry is consumed even when it collides, so a failed search shrinks the
                // history.
                pos = positions_history.TakeLast();
                if (!Collides(floater, pos))
                    return pos;
            }

            pos = new Vector2(ui.controls.Size_local.X - floater.Main_control.Size_local.X - MainData.Margin_content,
                ui.controls.Size_local.Y / 2 - floater.Main_control.Size_local.Y / 2);

            if (!Collides(floater, pos))
                return pos;

            pos = new Vector2(MainData.Margin_content,
                ui.controls.Size_local.Y / 2 - floater.Main_control.Size_local.Y / 2);

            if (!Collides(floater, pos))
                return pos;

            for (int i = 0; i < Floaters.Count; i++)
            {
                pos = new Vector2(Floaters[i].Main_control.Location_local.X - floater.Main_control.Size_local.X - MainData.Margin_content, Floaters[i].Main_control.Location_local.Y);
                if (!Collides(floater, pos))
                    return pos;

                pos = new Vector2(Floaters[i].Main_control.Location_local.X + Floaters[i].Main_control.Size_local.X + MainData.Margin_content, Floaters[i].Main_control.Location_local.Y);
                if (!Collides(floater, pos))
                    return pos;
            }

            return pos;
        }

        /// <summary>
        /// Only the horizontal extent is checked against the screen, then overlap with any open
        /// panel.
        /// </summary>
        bool Collides(IFloatUI floater, Vector2 position)
        {
            var vec = GetCollision(floater, position);
            if (vec.x2 > ui.controls.Size_local.X || vec.x1 < 0)
                return true;

            for (int i = 0; i < Floaters.Count; i++)
            {
                if (GetCollision(Floaters[i]).Intersects(vec))
                    return true;
            }

            return false;
        }

        public static VectorRectangle GetCollision(IFloatUI floater, Vector2? position = null)
        {
            // Without a position, the panel's current local location is used; the rectangle spans
            // from there to location plus size.
            var pos = position ?? floater.Main_control.Location_local;
            return new VectorRectangle(pos.X, pos.Y, pos.X + floater.Main_control.Size_local.X, pos.Y + floater.Main_control.Size_local.Y);
        }

        Vector2 GetLastUnpinnedFloaterPositionForVehicle() // do not remove routeUI!
        {
            // Holding Shift keeps every existing panel open and forces the search in
            // GetFloaterPosition.
            if (scene.Engine.Keys.Shift)
                return Vector2.Zero;

            for (int i = Floaters.Count - 1; i >= 0; i--)
            {
                if (!Floaters[i].Pinned && Floaters[i] is not RouteUI)
                {
                    // RemoveUI pushes this panel's location, and TakeLast pops that same value, so
                    // the history is left as it was.
                    RemoveUI(i);
                    var vec = positions_history.TakeLast();
                    return vec;
                }
            }

            return Vector2.Zero;
        }
        Vector2 GetLastUnpinnedFloaterPosition()
        {
            if (scene.Engine.Keys.Shift)
                return Vector2.Zero;

            for (int i = Floaters.Count - 1; i >= 0; i--)
            {
                if (!Floaters[i].Pinned)
                {
                    RemoveUI(i);
                    var vec = positions_history.TakeLast();
                    return vec;
                }
            }

            return Vector2.Zero;
        }

        /// <summary>
        /// Closes only the first matching panel.
        /// </summary>
        public void RemoveUI(IUser user)
        {
            for (int i = 0; i < Floaters.Count; i++)
            {
                if (Floaters[i].User == user)
                {
                    RemoveUI(i);
                    return;
                }
            }
        }
        public void RemoveUI(JALVOTRO.UI.Control.IControl control)
        {
            for (int i = 0; i < Floaters.Count; i++)
            {
                if (Floaters[i].Main_control == control)
                {
                    RemoveUI(i);
                    return;
                }
            }
        }

        void RemoveUI(int id)
        {
            // The location is recorded before the close so a later AddUI can reuse it.
            positions_history.Add(Floaters[id].Main_control.Location_local);
            Floaters[id].Main_control.CloseWithAnimation();
            Floaters.RemoveAt(id);
        }
        void GetHover()
        {
            if (scene.MouseOnUI())
            {
                SetHover(null);
                return;
            }

            // The mouse's screen position is converted to world space through the main camera
            // before the hit test.
            Vector2 pos = scene.main_camera.ToWorld2D(new Vector2(scene.Engine.Mouse.mouse_screen.X, scene.Engine.Mouse.mouse_screen.Y));

            int i = -1;
            // Scans from the end and stops at the first miss whose top edge lies more than one
            // unit above the cursor. Among hits the highest Layer wins, and on equal layers the
            // higher index, found first, is kept. Example: hits at index 5 with layer 1 and at
            // index 3 with layer 2 give index 3.
            for (int j = scene.Map.collisions.Count - 1; j >= 0; j--)
            {
                if (scene.Map.collisions[j].Bounds.Intersects(pos.X, pos.Y))
                {
                    if (i == -1 || scene.Map.collisions[i].Layer < scene.Map.collisions[j].Layer)
                        i = j;
                }
                else if (scene.Map.collisions[j].Bounds.y1 < pos.Y - 1)
                    break;
            }

            if (i > -1)
            {
                SetHover(scene.Map.collisions[i].User);
                return;
            }

            SetHover(null);
        }

        /// <summary>
        /// The pointer goes back to default whenever something was hovered and becomes a hand when
        /// something is now hovered. The sound plays only when the hover changes to a different
        /// non-null object.
        /// </summary>
        private void SetHover(IStaticUser? user)
        { 
            var h = Hover;

            if (Hover != null)
                PointerControl.Set(PointerControl.PointerType.Default);

            Hover = user;

            if (Hover != null)
                PointerControl.Set(PointerControl.PointerType.Hand);

            if (Hover != h && Hover != null)
                MainData.Sound_button_03_hover.Play(1f);
        }

        /// <summary>
        /// Clamps each panel against the size of its own control's Ui rather than the cached ui.
        /// </summary>
        public void SizeChange()
        {
            for (int i = 0; i < Floaters.Count; i++)
                ControlPlacement.ClampToScreen(Floaters[i].Main_control, (int)Floaters[i].Main_control.Ui.controls.Size.X, (int)Floaters[i].Main_control.Ui.controls.Size.Y);
        }

        public void GetData(SavingStream stream)
        {
            // Layout: count, then each panel's location and user data, plus a type tag and panel
            // data when the user is null; then every pinned flag; then the history count and
            // entries. Tags 0 to 5 must match the branches in SetData.
            stream += Floaters.Count;
            for (int i = 0; i < Floaters.Count; i++)
            {
                stream += Floaters[i].Main_control.Location_local;
                UserTypesHandle.GetData(Floaters[i].User, stream);

                if (Floaters[i].User == null)
                {
                    if (Floaters[i] is ViewportUI vui)
                    {
                        stream += (byte)0;
                        vui.GetData(stream);
                    }
                    else if (Floaters[i] is CompanyUI cui)
                    {
                        stream += (byte)1;
                        cui.GetData(stream);
                    }
                    else if (Floaters[i] is HubUI hui)
                    {
                        stream += (byte)2;
                        hui.GetData(stream);
                    }
                    else if (Floaters[i] is WealthUI wui)
                    {
                        stream += (byte)3;
                        wui.GetData(stream);
                    }
                    else if (Floaters[i] is RouteUI rui)
                    {
                        stream += (byte)4;
                        rui.GetData(stream);
                    }
                    else if (Floaters[i] is CountryUI coui)
                    {
                        stream += (byte)5;
                        coui.GetData(stream);
                    }
                }
            }

            for (int i = 0; i < Floaters.Count; i++)
                stream += Floaters[i].Pinned;

            stream += positions_history.Count;
            for (int i = 0; i < positions_history.Count; i++)
                stream += positions_history[i];
        }

        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            // Each restored panel is pinned right away. Otherwise the next AddUI in this loop
            // would treat it as the newest unpinned panel and close it to reuse its spot. The
            // saved pinned flags are applied after the loop.
            int count = stream;
            for (int i = 0; i < count; i++)
            {
                Vector2 location = stream;
                // The number of bytes UserTypesHandle.SetData consumes tells the cases apart: a
                // non-null user is selected, and a null user that consumed 4 bytes is followed by
                // a panel type tag.
                int pos = stream.pos;
                var user = UserTypesHandle.SetData(stream, scene);
                pos = stream.pos - pos;
                if (user != null)
                    user.Select(scene);
                // old indexing data from stations, good enough to know, that it is int
                else if (pos == 4)
                {
                    byte type = stream;
                    if (type == 0)
                    {
                        var vui = new ViewportUI(scene);
                        vui.SetData(stream, scene);
                        AddUI(vui);
                    }
                    else if (type == 1)
                        AddUI(new CompanyUI(stream, scene));
                    else if (type == 2)
                        AddUI(new HubUI(stream, scene));
                    else if (type == 3)
                        AddUI(new WealthUI(stream, scene));
                    else if (type == 4)
                        AddUI(new RouteUI(stream, scene));
                    else if (type == 5)
                        AddUI(new CountryUI(stream, scene));
                }

                // The saved location overrides whatever spot the placement search chose.
                Floaters.Last.Main_control.Location_local = location;
                Floaters.Last.SetPinned(true);
            }

            // Reads one flag per panel in the list, in the same order GetData wrote them.
            for (int i = 0; i < Floaters.Count; i++)
                Floaters[i].SetPinned(stream);

            positions_history.Clear();
            // Saves older than game version 0.1.13 carry no history, so it stays empty.
            if (header.Version_game >= new PriraVio.Utility.Version(0, 1, 13))
            {
                count = stream;
                for (int i = 0; i < count; i++)
                    positions_history.Add(stream);
            }

            if (positions_history.Count > 100)
                positions_history.Clear();

            // Clamps the restored locations to the current screen size.
            SizeChange();
        }
    }
}
