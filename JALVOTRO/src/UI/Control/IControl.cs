/*
 * Base class for UI controls: it holds a layout rectangle with a local part (values set on the
 * control) and a global part (the computed result), plus size limits, alignment, color, opacity,
 * animation state, UI attachment and event hooks. Setters do not relayout at once; they set
 * dirty_size or dirty_location, and TryUpdateSize, run from Update and from Draw, turns those
 * flags into a full recalculation or a position-only one. The rectangle is calculated against an
 * explicit reference, the parent's item reference, the UI rectangle, or zero, in that order.
 * AttachUI and DetatchUI tie the control to a UIHandler, registering its tag and navigation links,
 * and Close undoes that. Mouse and focus methods only set state and raise the matching event, for
 * subclasses to extend.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Xml.Linq;
using PriraVio.Utility;
using Microsoft.Xna.Framework;
using JALVOTRO.Drawing;
using JALVOTRO.Drawing.FreeType;
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.UI.Control
{
    public abstract class IControl
    {
        /// <summary>
        /// Set by MakeDirtyDraw whenever something visible changes and cleared only in EndDraw.
        /// </summary>
        protected bool dirty_draw;
        /// <summary>
        /// Local holds the values set through this class in the control's own units; global holds
        /// what Calculate produces from them against the reference rectangle, and is what the
        /// getters of Size, Location, Zoom, Margin and Padding read.
        /// </summary>
        protected ContentRectangle rectangle;
        protected bool mouse_over;
        /// <summary>
        /// Animation advanced by Update each frame; null when none is running.
        /// </summary>
        protected Animation? animation;
        /// <summary>
        /// Played by CloseWithAnimation; when null, that method closes at once or does nothing.
        /// </summary>
        protected Animation? close_animation;
        /// <summary>
        /// True from CloseWithAnimation until Close or AttachUI resets it; while set, SetAnimation
        /// is ignored and Mouse_visible reads false.
        /// </summary>
        internal bool closing;
        public bool require_collision_for_mouse_release;
        public bool snaps_to_pixel;
        private Vector2 size_min;
        public bool can_focus;
        /// <summary>
        /// Registered with Ui.Navigation only while the control is attached; AttachUI registers it
        /// late if it was set before attaching.
        /// </summary>
        private NavigationLinks? links;

        public ControlEvent OnUpdate; // whenever control updates its contents
        public ControlEvent OnFirstUpdate; // called after first update, then cleared
        public ControlEvent OnSizeChange;
        public ControlEvent OnUiAttach;
        public ControlEvent OnUiDettach;
        public ControlEvent OnMouseEnter;
        public ControlEvent OnMouseLeave;
        public ControlEvent OnMousePress;
        public ControlEvent OnMouseHold;
        public ControlEvent OnMouseRelease;
        public ControlEvent OnMouseWheel;
        public ControlEvent OnMouseStillTime;
        public ControlEvent OnMouseMove;
        public ControlEvent OnMouseActionPress;
        public ControlEvent OnMouseActionHold;
        public ControlEvent OnMouseActionScroll;
        public ControlEvent OnAnimationEnd;
        public ControlEvent OnClose;
        public ControlEvent OnGetFocus;
        public ControlEvent OnLoseFocus;

        protected Color color = Color.White;
        protected float opacity = 1;
        private bool mouse_visible = true;
        internal bool can_update_size = true;
        public MouseButton button = MouseButton.Left;
        public bool dirty_size = true;
        public bool dirty_location = true;
        /// <summary>
        /// Copied from the static default when the control is created, so changing Mouse_still_time
        /// later affects only controls created afterwards.
        /// </summary>
        public float mouse_still_time = Mouse_still_time;
        /// <summary>
        /// Unbounded by default, so only size_min limits Size_local until a maximum is set.
        /// </summary>
        private Vector2 size_max = new Vector2(float.MaxValue, float.MaxValue);

        /// <summary>
        /// -1 means untagged; SetTag can change it only once, and only from -1.
        /// </summary>
        public short Tag
        {
            get;
            private set;
        }
        public IControl? Parent
        {
            get;
            internal set;
        }
        public UIHandler? Ui
        {
            get;
            private set;
        }
        public Animation? Current_animation
        {
            get => animation;
        }
        public bool Closing
        {
            get => closing;
        }
        public NavigationLinks? Links
        {
            get => links;
            set
            {
                // Navigation is only told about transitions between no links and some links;
                // replacing one non-null value with another keeps the existing registration.
                if (Ui != null)
                {
                    if (value == null && links != null)
                        Ui.Navigation.RemoveControlLinks(this);
                    else if (value != null && links == null)
                        Ui.Navigation.AddControlLinks(this);
                }
                links = value;
            }
        }
        protected float Frame_time
        {
            // Zero while detached, so an animation run without a UI does not advance.
            get => Ui == null ? 0 : Ui.Frame_time;
        }
        public float Opacity
        {
            get => opacity;
            set
            {
                if (opacity == value)
                    return;
                opacity = value;
                MakeDirtyDraw();
            }
        }

        /// <summary>
        /// Gets or sets total size of control in pixels
        /// <br>When this is applied to a text, it is predetermined size of the text box (multiply by Zoom_state for actual size)</br>
        /// </summary>
        public Vector2 Size
        {
            get => rectangle.global.Size_total;
            set
            {
                // Converts a global pixel size to local units by the control's own zoom: 200
                // pixels at Zoom_local 2 stores a local size of 100.
                Size_local = value / Zoom_local;
            }
        }

        /// <summary>
        /// Gets total size of control including paddings and margins in pixels
        /// </summary>
        public Vector2 Size_local_total
        {
            get => rectangle.local.Size_total;
        }

        /// <summary>
        /// Gets or sets size of control in pixels
        /// <br>When this is applied to a text, it is predetermined size of the text box (multiply by Zoom_state for actual size)</br>
        /// </summary>
        public Vector2 Size_local
        {
            get => rectangle.local.Size;
            set
            {
                // The value is clamped before comparing, so a request outside the limits that
                // clamps to the current size changes nothing: with min (10,10), setting (5,40)
                // stores (10,40).
                value = Vector2.Clamp(value, size_min, size_max);
                if (rectangle.local.Size == value)
                    return;
                rectangle.local.width = value.X;
                rectangle.local.height = value.Y;
                // Picked up by the next TryUpdateSize, which recalculates the whole rectangle.
                dirty_size = true;

            }
        }
        /// <summary>
        /// Gets or sets minimum size of control in pixels
        /// <br>When this is applied to a text, it is predetermined size of the text box (multiply by Zoom_state for actual size)</br>
        /// </summary>
        public Vector2 Size_local_min
        {
            get => size_min;
            set
            {
                if (size_min == value)
                    return;

                size_min = value;
                // Re-clamps the current size to the new limits through Size_local, so dirty_size
                // is set only if the size actually moves.
                Size_local = Vector2.Clamp(Size_local, size_min, size_max);
            }
        }
        /// <summary>
        /// Gets or sets maximum size of control in pixels
        /// <br>When this is applied to a text, it is predetermined size of the text box (multiply by Zoom_state for actual size)</br>
        /// </summary>
        public Vector2 Size_local_max
        {
            get => size_max;
            set
            {
                if (size_max == value)
                    return;

                size_max = value;
                Size_local = Vector2.Clamp(Size_local, size_min, size_max);
            }
        }
        public Vector2 Location
        {
            get => rectangle.global.Location;
            set
            {
                // Converts a global position to local units the same way the Size setter does, by
                // dividing by the local zoom.
                Location_local = value / Local_zoom;
            }
        }
        public Vector2 Location_local
        {
            get => rectangle.local.Location;
            set
            {
                if (rectangle.local.Location == value)
                    return;

                rectangle.local.x = value.X;
                rectangle.local.y = value.Y;
                // Handled by TryUpdateSize as a position-only update that keeps the current global
                // size.
                dirty_location = true;
            }
        }
        public float Zoom
        {
            get => rectangle.global.zoom;
        }
        public float Zoom_local
        {
            get => rectangle.local.zoom;
            set
            {
                if (rectangle.local.zoom == value)
                    return;
                rectangle.local.zoom = value;
                // Zoom scales the global result, so it needs a full recalculation, not just a
                // position one.
                dirty_size = true;
            }
        }
        /// <summary>
        /// When not absolute - zoom tight to size of control <br/>
        /// When absolute - zoom is not changed by size of control <br/>
        /// For texts, size is determined by line height*lines not actual line size<br/>
        /// Scaling being determined by text box size is useful when for example changing language, <br/>
        /// and you want all text to look the same rather than being blown out or squished based on text amount
        /// </summary>
        public bool Absolute_zoom
        {
            get => rectangle.absolute_zoom;
            set
            {
                if (rectangle.absolute_zoom == value)
                    return;

                rectangle.absolute_zoom = value;
                dirty_size = true;
            }
        }
        /// <summary>
        /// When not absolute - position determined by horizontal/vertical alignment <br/>
        /// When absolute - position is arbitrary
        /// </summary>
        public bool Absolute_position
        {
            get => rectangle.absolute_position;
            set
            {
                if (rectangle.absolute_position == value)
                    return;

                rectangle.absolute_position = value;
                // Switching between aligned and arbitrary placement changes how Calculate
                // positions the rectangle, so it takes a full recalculation.
                dirty_size = true;
            }
        }
        public HorizontalAlignment horizontal_alignment
        {
            get => rectangle.horizontal_alignment;
            set
            {
                if (rectangle.horizontal_alignment == value)
                    return;

                rectangle.horizontal_alignment = value;
                dirty_size = true;
            }
        }
        public VerticalAlignment vertical_alignment
        {
            get => rectangle.vertical_alignment;
            set
            {
                if (rectangle.vertical_alignment == value)
                    return;

                rectangle.vertical_alignment = value;
                dirty_size = true;
            }
        }
        public FloatSpace Margin
        {
            get => rectangle.global.margin;
        }
        public FloatSpace Margin_local
        {
            get => rectangle.local.margin;
            set
            {
                if (rectangle.local.margin.Equals(value))
                    return;

                rectangle.local.margin = value;
                dirty_size = true;
            }
        }
        public FloatSpace Padding
        {
            get => rectangle.global.padding;
        }
        public FloatSpace Padding_local
        {
            get => rectangle.local.padding;
            set
            {
                if (rectangle.local.padding.Equals(value))
                    return;

                rectangle.local.padding = value;
                dirty_size = true;
            }
        }
        public Color Color
        {
            get => color;
            set
            {
                if (color == value)
                    return;
                color = value;
                MakeDirtyDraw();
            }
        }
        public bool Mouse_visible
        {
            // A control that is closing never reports itself as mouse-visible, so GetCollision
            // cannot pick it while its close animation plays.
            get => mouse_visible && !closing;
            set
            {
                if (mouse_visible == value)
                    return;

                mouse_visible = value;

                // If the control being hidden is the one under the mouse, collision is recomputed
                // at once so the mouse moves on to whatever lies beneath.
                if (!mouse_visible && Ui != null && Ui.Mouse.Control == this)
                    Ui.UpdateMouseCollision();
            }
        }

        public VectorRectangle CollisionRectangle
        {
            get => rectangle.CollisionRectangle;
        }
        public VectorRectangle DrawRectangle
        {
            // Draw rectangle with no extra offset; Draw passes its own offset to GetDrawRectangle
            // instead.
            get => rectangle.GetDrawRectangle(Vector2.Zero);
        }
        public float Local_zoom
        {
            get => rectangle.local.zoom;
        }

        /// <summary>
        /// Default for each new control's mouse_still_time, in seconds of Frame_time.
        /// </summary>
        public static float Mouse_still_time = 0.2f;


        public IControl(ContentRectangle rectangle)
        {
            this.rectangle = rectangle;
            // Starts untagged, so SetTag will accept the first tag given.
            Tag = - 1;
        }

        public virtual void SetAnimation(Animation? animation)
        {
            // Ignored while closing, so nothing can replace a running close animation.
            if (closing)
                return;

            // Null stops the current animation through Finish but, unlike ClearAnimation, does not
            // raise OnAnimationEnd.
            if(animation == null)
            {
                if(this.animation != null)
                {
                    this.animation.Finish(this);
                    this.animation = null;
                }
                return;
            }

            if(this.animation != null)
            {
                // The new animation gets the old one before it is replaced, so it can start from
                // the old one's state.
                animation.BlendWithLastAnimation(this, this.animation);
            }
            this.animation = animation;
            // Reads the animation's starting keys from the control's current state.
            animation.GetFirstKeys(this);
        }
        public virtual void SetCloseAnimation(Animation? animation)
        {
            close_animation = animation;
        }
        public virtual void CloseWithAnimation(bool close_if_no_animation = true)
        {
            if (close_animation == null)
            {
                if (close_if_no_animation)
                    Close();
                return;
            }

            // SetAnimation runs before closing is set, because it returns early once closing is
            // true.
            SetAnimation(close_animation);
            closing = true;

            // Earlier handlers are dropped so the only thing that runs when the close animation
            // ends is Close.
            OnAnimationEnd.Clear();
            OnAnimationEnd += ()=>Close();
        }

        public virtual void Close(bool keep_parent = false)
        {
            // Captured first because DetatchUI sets Ui to null.
            UIHandler? ui = Ui;
            
            // A control with a parent is removed through the parent, and the parent link is
            // cleared; with keep_parent, or without a parent, it is removed from the UI directly.
            if(Parent != null & !keep_parent)
            {
                Parent.RemoveItem(this);
                Parent = null;
            }
            else if(ui != null)
                ui.RemoveControl(this);
            
            // A control that was never attached stops here, after leaving its parent, so no UI
            // bookkeeping or OnClose runs.
            if (ui == null)
                return;

            DetatchUI();
            closing = false;
            // Dropped without Finish, so an unfinished animation leaves the control in its current
            // state.
            if (animation != null)
                animation = null;
            // Clears the handler CloseWithAnimation added, so a later reuse of the control does
            // not close it again.
            OnAnimationEnd.Clear();
            if (links != null)
                ui.Navigation.RemoveControlLinks(this);
            OnClose.Invoke();

        }

        /// <summary>
        /// Unlike SetAnimation(null), this raises OnAnimationEnd. The animation is dropped before
        /// the handlers run, as in Update, so an animation that a handler starts is kept.
        /// </summary>
        public virtual void ClearAnimation()
        {
            if (animation == null)
                return;

            animation.Finish(this);
            animation = null;
            OnAnimationEnd.Invoke();
            // Applies any dirty flags set by Finish or by the handlers before returning.
            TryUpdateSize();
        }

        /// <summary>
        /// Always marks both size and draw dirty, whereas SetRectangle lets the caller skip
        /// dirty_size and never marks draw dirty.
        /// </summary>
        public virtual void OverrideRectangle(ContentRectangle rectangle)
        {
            this.rectangle = rectangle;
            dirty_size = true;
            MakeDirtyDraw();
        }

        public ContentRectangle GetRectangle()
        {
            return rectangle;
        }
        /// <summary>
        /// Builds the on-screen rectangle by adding offsets up the parent chain, without touching
        /// the stored rectangle; an absolutely positioned control is returned as it is.
        /// </summary>
        public ContentRectangle GetRectangleGlobal(ContentRectangle? reference = null)
        {
            ContentRectangle res = rectangle;
            if (res.absolute_position)
                return res;

            if (reference != null)
                res.Offset(reference.Value);
            else if (Parent != null)
            {
                // Exact type checks: only a Grid or Stack itself adds its cell location or stack
                // offset; anything else, including their subclasses, only adds the parent's own
                // global rectangle.
                if (Parent.GetType() == typeof(Grid))
                {
                    GridControl grid_control = ((Grid)Parent).GetGridControl(this);
                    res.Offset(grid_control.location.X, grid_control.location.Y);
                }
                else if (Parent.GetType() == typeof(Stack))
                {
                    Vector2 offset = ((Stack)Parent).GetOffset(this);
                    res.Offset(offset.X, offset.Y);
                }
                // Recursive, so every ancestor's offset is added until one with no parent adds the
                // UI rectangle.
                res.Offset(Parent.GetRectangleGlobal());
            }
            else if (Ui != null)
                res.Offset(Ui.Rectangle);

            if (snaps_to_pixel)
                res.SnapToPixel();
            return res;
        }
        public void SetRectangle(ContentRectangle rectangle, bool dirty_size = true)
        {
            this.rectangle = rectangle;
            this.dirty_size = dirty_size;
        }

        /// <summary>
        /// Runs the animation, then layout, then the update events; the animation comes first so
        /// values it sets are laid out in the same frame.
        /// </summary>
        internal virtual void Update()
        {
            if (animation != null)
            {
                // With instant animations the current one is cut short through ClearAnimation,
                // which still raises OnAnimationEnd.
                if (Ui != null && Ui.instant_animation)
                    ClearAnimation();
                else
                {
                    animation.Run(this, Frame_time);
                    if (animation.Finished())
                    {
                        animation.Finish(this);
                        animation = null;
                        // The animation is dropped before the handlers run, so one that a handler
                        // starts is kept.
                        OnAnimationEnd.Invoke();
                    }
                }
            }

            TryUpdateSize();
            OnUpdate.Invoke();
            OnFirstUpdate.Invoke();
            // OnFirstUpdate is emptied after it runs, so each handler added to it runs once, on
            // the next update after it was added.
            OnFirstUpdate.Clear();
        }
        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
        {
            Draw(layer, 1, Vector2.Zero);
        }
        /// <summary>
        /// Subclasses call this first, so layout is current before they read the rectangle to draw.
        /// </summary>
        public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            TryUpdateSize();
        }
        internal virtual void EndDraw()
        {
            dirty_draw = false;
        }

        public void SetTag(short tag)
        {
            if (Tag == -1)
            {
                Tag = tag;
                // Added to the UI's tagged set only if attached; AttachUI adds it otherwise.
                Ui?.tagged.Add(this);
            }
        }

        internal virtual void AttachUI(UIHandler ui)
        {
            // Ignored when already attached, so a control must be detached before moving to
            // another UI.
            if (Ui != null || ui == null)
                return;

            Ui = ui;
            // Reattaching clears a leftover closing state.
            closing = false;
            OnUiAttach.Invoke();

            if (Tag != -1)
                Ui.tagged.Add(this);
            if (links != null)
                ui.Navigation.AddControlLinks(this);
        }

        internal virtual void DetatchUI()
        {
            if (Ui == null)
                return;

            // Raised before Ui is cleared, so handlers can still reach the UI.
            OnUiDettach.Invoke();
            if (Tag != -1)
                Ui.tagged.Remove(this);

            Ui = null;
        }

        /// <summary>
        /// Leaf controls hold no items; containers override this so Close can remove the item from
        /// them.
        /// </summary>
        internal virtual void RemoveItem(IControl control)
        {

        }

        /// <summary>
        /// When this control may not size itself, the request goes to the parent instead, and
        /// without a parent nothing happens.
        /// </summary>
        public virtual void UpdateSize(ContentRectangle? reference = null)
        {
            if (can_update_size)
                DoUpdateSize(reference);
            else if(Parent != null)
                Parent.UpdateSize();
        }
        /// <summary>
        /// A full update also clears dirty_location, so the position-only branch runs only when the
        /// location alone changed.
        /// </summary>
        public void TryUpdateSize()
        {
            if (dirty_size)
                UpdateSize();

            if(dirty_location)
            {
                dirty_location = false;
                // The position-only path recalculates the whole rectangle and then restores the
                // global size saved here, so only the location changes.
                Vector2 size = rectangle.global.Size;
                DoUpdateSizeLocal();
                rectangle.global.width = size.X;
                rectangle.global.height = size.Y;
                if(Parent != null)
                {
                    // The parent's offset is the space this item can move within; right or bottom
                    // alignment adds all of it and center adds half, so 40 spare pixels with
                    // center alignment move the control 20.
                    Vector2 offset = Parent.GetPositionOffset(this);
                    if(horizontal_alignment == HorizontalAlignment.Right)
                        rectangle.global.x += offset.X;
                    else if (horizontal_alignment == HorizontalAlignment.Center)
                        rectangle.global.x += offset.X / 2;

                    if (vertical_alignment == VerticalAlignment.Bottom)
                        rectangle.global.y += offset.Y;
                    else if (vertical_alignment == VerticalAlignment.Center)
                        rectangle.global.y += offset.Y / 2;
                }

            }
        }
        /// <summary>
        /// Clears both dirty flags before recalculating, so a handler of OnSizeChange that sets
        /// them again gets another update on the next TryUpdateSize.
        /// </summary>
        protected virtual void DoUpdateSize(ContentRectangle? reference = null)
        {
            dirty_size = false;
            dirty_location = false;
            DoUpdateSizeLocal(reference);
            MakeDirtyDraw();
            OnSizeChange.Invoke();
        }
        private void DoUpdateSizeLocal(ContentRectangle? reference = null)
        {
            // Reference priority: the explicit one, then the parent's rectangle for this item,
            // then the UI rectangle, then a zero rectangle.
            if (reference != null)
                rectangle.Calculate(reference.Value);
            else if (Parent != null)
                rectangle.Calculate(Parent.GetItemReference(this));
            else if (Ui != null)
                rectangle.Calculate(Ui.Rectangle);
            else
                rectangle.Calculate(ContentRectangle.Zero);

            if (snaps_to_pixel)
                rectangle.SnapToPixel();
        }
        /// <summary>
        /// Extra space the parent leaves for an item, used by TryUpdateSize for right, bottom and
        /// center alignment; zero here, so alignment adds nothing by default.
        /// </summary>
        protected virtual Vector2 GetPositionOffset(IControl item)
        {
            return Vector2.Zero;
        }
        /// <summary>
        /// The rectangle an item is laid out against; a Grid gives the item's cell.
        /// </summary>
        internal virtual ContentRectangle GetItemReference(IControl item)
        {
            // Uses the control's own rectangle unless a container overrides it.
            return rectangle;
        }
        public void ZoomFitWidth(float width)
        {
            // Sets zoom so the local width maps to the given width: local width 50 and width 200
            // give zoom 4.
            Zoom_local = width / Size_local.X;
        }
        public void ZoomFitMaxWidth(float width)
        {
            // Never raises the zoom: with zoom 1, local width 50 and width 200, min(4, 1) keeps 1.
            Zoom_local = MathHelper.Min(width / Size_local.X, Zoom_local);
        }
        public void ZoomFitHeight(float height)
        {
            Zoom_local = height / Size_local.Y;
        }
        public void ZoomFit(float width, float height)
        {
            // Takes the smaller ratio so both sides fit: local size 100 by 50 in 200 by 200 gives
            // min(2, 4) = 2.
            Zoom_local = MathHelper.Min(width / Size_local.X, height / Size_local.Y);
        }
        public void ZoomFit(float size)
        {
            Zoom_local = MathHelper.Min(size / Size_local.X, size / Size_local.Y);
        }
        /// <summary>
        /// True when control is parent itself or anywhere below it, searched depth first through
        /// Grid, ControlCollection, ControlContainer and Stack items; these use is, so subclasses
        /// of those containers are searched too.
        /// </summary>
        public static bool Contains(IControl parent, IControl control)
        {
            if (parent == control)
                return true;
            if (parent is Grid)
            {
                for (int i = 0; i < ((Grid)parent).Items_count; i++)
                    if (Contains(((Grid)parent)[i], control))
                        return true;
            }
            else if (parent is ControlCollection)
            {
                for (int i = 0; i < ((ControlCollection)parent).Count; i++)
                    if (Contains(((ControlCollection)parent)[i], control))
                        return true;
            }
            else if (parent is ControlContainer)
            {
                IControl item = ((ControlContainer)parent).Content;
                if (item != null && Contains(item, control))
                    return true;

            }
            else if (parent is Stack)
            {
                for (int i = 0; i < ((Stack)parent).Count; i++)
                    if (Contains(((Stack)parent)[i], control))
                        return true;
            }
            return false;
        }
        public virtual void MakeDirtyDraw()
        {
            dirty_draw = true;
        }

        internal virtual IControl? GetCollision(Vector2 location, Vector2 global)
        {
            // An absolutely positioned control is tested against the global mouse location instead
            // of the one given.
            if (rectangle.absolute_position)
                location = global;
            return Mouse_visible && rectangle.CollisionRectangle.Intersects(location.X, location.Y) ? this : null;
        }

        internal virtual void MouseEnter(Mouse mouse)
        {
            mouse_over = true;
            OnMouseEnter.Invoke();
        }

        internal virtual void MouseLeave(Mouse mouse)
        {
            mouse_over = false;
            OnMouseLeave.Invoke();
        }
        internal virtual void MousePress(Mouse mouse)
        {
            OnMousePress.Invoke();
        }

        internal virtual void MouseHold(Mouse mouse)
        {
            OnMouseHold.Invoke();
        }
        internal virtual void MouseRelease(Mouse mouse)
        {
            OnMouseRelease.Invoke();
        }
        internal virtual void MouseWheel(Mouse mouse)
        {
            OnMouseWheel.Invoke();
        }
        internal virtual void GetFocus()
        {
            OnGetFocus.Invoke();
        }
        internal virtual void LoseFocus()
        {
            OnLoseFocus.Invoke();
        }
    }
}
