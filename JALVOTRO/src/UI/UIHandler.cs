/*
 * Owns the root control collection, the mouse, navigation and focus for one screen-sized UI, along
 * with the draw batches that render it. Update runs once per frame: it runs deferred NextFrame
 * actions, hit-tests the mouse, updates navigation and controls, then prunes popups and tagged
 * controls. Draw lays out if needed, draws the control tree and flushes the batch, measuring the
 * draw calls it made. Popups, tooltips and their chains are kept as NestedControl entries. They
 * are added through AddNestedControl or SetTooltip, and closed when they stop being valid, when a
 * press lands outside them, or through the Clear and Remove methods.
 */
using System;
using System.Collections.Generic;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using PriraVio.Utility;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;

namespace JALVOTRO.UI
{
    public class UIHandler : IDisposable
    {
        private DrawBuffer<VertexPositionColorTexture, DrawTexture> buffer;
        private RasterizerState rasterizer_state;
        public readonly ControlCollection controls;
        private ContentRectangle rectangle;
        public bool last_mouse;
        internal InputKey input_key;
        /// <summary>
        /// Entries are kept in opening order, and a child is always added after its parent. A
        /// closed entry keeps its slot with a null Control until UpdateNestedControls removes it.
        /// </summary>
        private GrowArray<NestedControl> nested_controls;
        public bool instant_animation;
        /// <summary>
        /// Input from the latest Update, reused by UpdateMouseCollision; it is null before the
        /// first Update.
        /// </summary>
        private InputMouse last_mouse_input;
        public bool use_scissors;

        public event Action OnUpdateBegin;
        public event Action OnUpdateEnd;
        public event Action OnDrawBegin;
        public event Action OnDrawEnd;
        public event Action OnSizeChange;
        public event Action OnDispose;
        /// <summary>
        /// One-shot actions: Update invokes them at its start and then clears the list.
        /// </summary>
        public event Action NextFrame;

        /// <summary>
        /// Set by Draw as the difference in device metrics across the call.
        /// </summary>
        public int metric_ui_sprites, metric_ui_draw_calls;

        internal GraphicsDevice Device { get; private set; }
        internal DrawBatchSystem<VertexPositionColorTexture, DrawTexture> Batch { get; private set; }
        internal DrawBatchSystem<VertexPositionColor2Texture, DrawMultiTexture> Multi_batch { get; private set; }
        internal ContentRectangle Rectangle => rectangle;
        internal bool Update_size { get; private set; }

        public IControl Focused { get; private set; }
        public UINavigation Navigation { get; private set; }
        public Mouse Mouse { get; private set; }
        public float Frame_time { get; private set; }
        internal GrowArray<IControl> tagged { get; private set; }

        public float Zoom => rectangle.local.zoom;
        public bool Mouse_on => Mouse.Control != null;
        /// <summary>
        /// Popup of the newest entry. It is null when there are no entries, or when the newest
        /// entry was closed but not yet pruned.
        /// </summary>
        public IControl Last_nested
        {
            get
            {
                if(nested_controls.Count != 0)
                {
                    return nested_controls.Last.Control;
                }
                return null;
            }
        }
        public int Nested_count => nested_controls.Count;

        private SamplerState sampler_state = SamplerState.LinearClamp;
        
        public UIHandler(GraphicsDevice device, InputKey input_key)
        {
            tagged = new GrowArray<IControl>(8);
            nested_controls = new GrowArray<NestedControl>(8);
            // Drawing members are only created when a device is given.
            if (device != null)
            {
                Device = device;
                Batch = new DrawBatchSystem<VertexPositionColorTexture, DrawTexture>(1);
                Multi_batch = new DrawBatchSystem<VertexPositionColor2Texture, DrawMultiTexture>(1);
                buffer = new DrawBuffer<VertexPositionColorTexture, DrawTexture>();
                rasterizer_state = new RasterizerState() { ScissorTestEnable = true };
            }
            Mouse = new Mouse();
            // Each mouse press re-tests every popup against the press position and then prunes
            // them.
            Mouse.OnMousePress += UpdateOnMousePress;
            Navigation = new UINavigation(Mouse);
            controls = new ControlCollection(ContentRectangle.Zero);
            controls.AttachUI(this);
            controls.horizontal_alignment = HorizontalAlignment.Stretch;
            controls.vertical_alignment = VerticalAlignment.Stretch;
            rectangle = ContentRectangle.Zero;
            this.input_key = input_key;
        }    
        
        public void Update(InputMouse mouse, Microsoft.Xna.Framework.GameTime game_time, bool update_mouse)
        {
            NextFrame?.Invoke();
            // Each queued action runs once, and the list is emptied afterwards.
            NextFrame = null;
            // Focus is dropped if the focused control was moved to another handler or detached.
            if (Focused != null && Focused.Ui != this)
            {
                Focused = null;
            }
            last_mouse_input = mouse;
            Frame_time = (float)game_time.ElapsedGameTime.TotalSeconds;
            OnUpdateBegin?.Invoke();
            if (update_mouse)
            {
                UpdateMouseCollision();
            }
            else
            {
                // Without mouse updates the position still follows the input, but neither
                // navigation nor the mouse holds a control.
                Mouse.Position = last_mouse_input.mouse_screen.ToPoint();
                Navigation.UpdateControl(null);
                Mouse.UpdateControl(null);
            }
            // Navigation is disabled while a TextBlock has focus.
            Navigation.enabled = !(Focused is TextBlock);
            Navigation.Update(Frame_time, this);
            Mouse.UpdateState(mouse, Frame_time, this, update_mouse);
            controls.Update();
            // Pruning runs after controls.Update, so popups whose controls started closing during
            // that update are closed in the same frame.
            UpdateNestedControls();
            UpdateTagged();
            OnUpdateEnd?.Invoke();
        }

        public void MoveToTop(IControl control)
        {
            controls.MoveToTop(control);
            // Nested popups are moved after the control, in their opening order, so raising a
            // control does not leave open popups beneath it.
            for(int i = 0; i < nested_controls.Count; i++)
            {
                controls.MoveToTop(nested_controls[i].Control);
            }
        }

        public void UpdateMouseCollision()
        {
            // The hit test is skipped when the pointer has not moved and the mouse's control still
            // equals Navigation.Last_control. The position is refreshed either way.
            if(last_mouse_input == null || (Mouse.Control == Navigation.Last_control && last_mouse_input.mouse_screen.ToPoint() == Mouse.Position))
            {
                if (last_mouse_input != null)
                {
                    Mouse.Position = last_mouse_input.mouse_screen.ToPoint();
                }
                return;
            }
            Mouse.Position = last_mouse_input.mouse_screen.ToPoint();
            IControl closest_control = controls.GetCollision(last_mouse_input.mouse_screen, last_mouse_input.mouse_screen);
            Mouse.UpdateControl(closest_control);
        }

        public void TryFindNavigation()
        {
            // Deferred to the start of the next Update. Navigation is forced on only for this
            // search. The mouse's control follows the result unless last_mouse is set.
            NextFrame += () =>
            {
                Navigation.ForceUseNavigation(true);
                Navigation.FindBestControl();
                if (!last_mouse)
                {
                    Mouse.UpdateControl(Navigation.Last_control);
                }
                Navigation.ForceUseNavigation(false);
            };
        }

        public void Draw()
        {
            // The counters start negative and the end values are added: 40 draw calls before and
            // 52 after gives 12. Primitives are halved, counting each sprite as two.
            metric_ui_draw_calls = -(int)Device.Metrics.DrawCount;
            metric_ui_sprites = -(int)Device.Metrics.PrimitiveCount / 2;

            if (Update_size)
            {
                controls.UpdateSize();
                Update_size = false;
            }
            OnDrawBegin?.Invoke();

            if (use_scissors)
            {
                // The scissor rectangle is set to the UI's own rectangle only when use_scissors is
                // set; otherwise the device keeps its current one.
                Device.ScissorRectangle = rectangle.GetScissors(Vector2.Zero);
            }
            PrepareDraw();

            // All controls draw into layer 0 of Batch, which DrawBatch then flushes.
            controls.Draw(Batch.Layers[0]);
            controls.EndDraw();
            DrawBatch();

            metric_ui_draw_calls += (int)Device.Metrics.DrawCount;
            metric_ui_sprites += (int)Device.Metrics.PrimitiveCount / 2;
            OnDrawEnd?.Invoke();
        }

        public void AddControl(IControl control)
        {
            controls.Transfer(control);
        }

        public void MoveControlToTop(IControl control)
        {
            controls.MoveToTop(control);
        }

        public void RemoveControl(IControl control)
        {
            controls.Remove(control);
        }

        public void Clear()
        {
            controls.Clear();
        }

        public void Dispose()
        {
            OnDispose?.Invoke();
        }

        public void SizeChange(Point new_size)
        {
            // An unchanged size does nothing. Otherwise the layout is only marked dirty rather
            // than redone here, while both batch matrices are rebuilt for the new size.
            if(new_size.X == rectangle.local.width && new_size.Y == rectangle.local.height)
            {
                return;
            }
            rectangle.local.width = new_size.X;
            rectangle.local.height = new_size.Y;
            rectangle.ApplyLocal();
            controls.dirty_size = true;
            Batch.UpdateMatrix(new_size.X, new_size.Y, true);
            Multi_batch.UpdateMatrix(new_size.X, new_size.Y, true);
            OnSizeChange?.Invoke();
        }

        public void SetZoom(float zoom)
        {
            if(rectangle.local.zoom == zoom)
            {
                return;
            }
            rectangle.local.zoom = zoom;
            rectangle.ApplyLocal();
            // Unlike SizeChange, a zoom change lays out the controls again at once.
            controls.UpdateSize();
        }

        public void SetMultiTextureShader(Effect effect)
        {
            Multi_batch.Layers[0].effect = effect;
        }

        /// <summary>
        /// If parent lies inside an open popup, the tooltip is attached under that popup and the
        /// original parent becomes its mouse_over_limit, so it stays open only while the pointer is
        /// over that parent. Otherwise the tooltip becomes a root entry of parent. Either way it is
        /// added without closing other entries.
        /// </summary>
        public void SetTooltip(IControl tooltip, IControl parent, bool check_for_mouse_over = true)
        {
            IControl tooltip_parent = parent;
            parent = GetTooltipNestedParent(parent);
            if(tooltip_parent != parent)
            {
                AddNestedControl(tooltip, parent, false, false, check_for_mouse_over, tooltip_parent, true);
                return;
            }
            AddNestedControl(tooltip, parent, false, false, check_for_mouse_over, null, true);
        }

        public void AddNestedControl(IControl control, IControl parent, bool replace_if_first = false, bool close_other = true, bool check_for_mouse_over = false, IControl mouse_over_limit = null, bool tooltip = false)
        {
            NestedControl nested_parent = null;
            // An opener hidden from the mouse cannot be hovered, so hover checks are turned off
            // for its popup.
            if (!parent.Mouse_visible)
            {
                check_for_mouse_over = false;
            }
            for (int i = 0; i < nested_controls.Count; i++)
            {
                // The parent already has an entry: a non-tooltip replaces a tooltip, a second
                // tooltip is discarded, and a popup is added as its own entry for that parent, or
                // with close_other closes with the old one.
                if (nested_controls[i].Main_parent == parent)
                {
                    if (replace_if_first || (nested_controls[i].tooltip && !tooltip))
                    {
                        nested_controls[i].Close(this);
                        // The closed entry is pruned after the loop, and the new popup is then
                        // appended by the code that follows.
                        break;
                    }
                    else if(tooltip)
                    {
                        control.CloseWithAnimation(true);
                        return;
                    }
                    else
                    {
                        if (close_other)
                        {
                            nested_controls[i].Close(this);
                        }
                        // Without close_other the new entry keeps the parent as its main parent,
                        // with the same settings as any other root entry. With close_other it gets
                        // no main parent and closes on the next prune, so opening again from the
                        // same parent closes both.
                        nested_controls.Add(new NestedControl(close_other ? null : parent, control, null, check_for_mouse_over));
                        if (mouse_over_limit != null)
                        {
                            nested_controls.Last.mouse_over_limit = mouse_over_limit;
                        }
                        nested_controls.Last.tooltip = tooltip;
                        return;
                    }
                }
                // The parent is itself an open popup, so the new one becomes its child. The loop
                // continues in case a later entry is already a child of that popup.
                if (nested_controls[i].Control == parent)
                {
                    nested_parent = nested_controls[i];
                }
                // An entry was already opened from parent's popup. A tooltip child gives way to a
                // non-tooltip, and a second tooltip is discarded. Otherwise the new popup becomes
                // another child beside the existing one.
                if (nested_controls[i].Parent != null && nested_controls[i].Parent.Control == parent)
                {
                    nested_parent = nested_controls[i].Parent;
                    if (nested_controls[i].tooltip && !tooltip)
                    {
                        nested_controls[i].Close(this);
                        break;
                    }
                    else if(nested_controls[i].tooltip && tooltip)
                    {
                        control.CloseWithAnimation(true);
                        UpdateNestedControls();
                        return;
                    }
                    break;
                }
            }
            // Removes the entries just closed before the new one is appended.
            UpdateNestedControls();
            if (nested_parent != null)
            {
                // A child shares its root's Main_parent, so HasNestedControl and
                // ClearNestedControlsApartFrom, given the root opener, cover the whole chain.
                nested_controls.Add(new NestedControl(nested_parent.Main_parent, control, nested_parent, check_for_mouse_over));
            }
            else
            {
                // A new root closes every other entry, or only the tooltips when close_other is
                // false. The closed entries are removed on the next prune.
                if (close_other)
                {
                    for(int i = 0; i < nested_controls.Count; i++)
                    {
                        nested_controls[i].Close(this);
                    }
                }
                else
                {
                    for(int i = 0; i < nested_controls.Count; i++)
                    {
                        if (nested_controls[i].tooltip)
                        {
                            nested_controls[i].Close(this);
                        }
                    }
                }
                nested_controls.Add(new NestedControl(parent, control, null, check_for_mouse_over));
            }
            // These settings apply to the entry just appended, whichever path added it.
            if (mouse_over_limit != null)
            {
                nested_controls.Last.mouse_over_limit = mouse_over_limit;
            }
            nested_controls.Last.tooltip = tooltip;
        }

        /// <summary>
        /// Index of the entry showing control, or -1. Indexes shift as entries are removed.
        /// </summary>
        public int GetNestedControlID(IControl control)
        {
            for(int i = 0; i < nested_controls.Count; i++)
            {
                if(nested_controls[i].Control == control)
                {
                    return i;
                }
            }
            return -1;
        }

        public bool HasNestedControl(IControl parent)
        {
            for(int i = 0; i < nested_controls.Count; i++)
            {
                if (nested_controls[i].Main_parent == parent)
                {
                    return true;
                }    
            }
            return false;
        }

        public bool HasNestedTooltip(IControl parent)
        {
            for (int i = 0; i < nested_controls.Count; i++)
            {
                if (nested_controls[i].Main_parent == parent && nested_controls[i].tooltip)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True if any entry was opened from control's popup.
        /// </summary>
        public bool NestedHasChild(IControl control)
        {
            for (int i = 0; i < nested_controls.Count; i++)
            {
                if (nested_controls[i].Parent != null && nested_controls[i].Parent.Control == control)
                {
                    return true;
                }
            }
            return false;
        }

        public void ClearNestedControls()
        {
            for (int i = 0; i < nested_controls.Count; i++)
            {
                nested_controls[i].Close(this);
            }
            nested_controls.Clear();
        }

        public void ClearNestedControls(IControl parent)
        {
            // Walks backwards so RemoveAt does not skip entries. Only entries opened by parent and
            // direct children of parent's popup match. Deeper descendants stay listed but fail
            // Valid through their closed parent, and close on the next prune.
            for (int i = nested_controls.Count - 1; i >= 0; i--)
            {
                if (nested_controls[i].Main_parent == parent || (nested_controls[i].Parent != null && nested_controls[i].Parent.Control == parent))
                {
                    nested_controls[i].Close(this);
                    nested_controls.RemoveAt(i);
                }
            }
        }

        public void ClearNestedControlsApartFrom(IControl parent)
        {
            for(int i = nested_controls.Count - 1; i >= 0; i--)
            {
                // Keeps whole chains rooted at parent, since every entry in a chain shares its
                // root's Main_parent.
                if(nested_controls[i].Main_parent != parent)
                {
                    nested_controls[i].Close(this);
                    nested_controls.RemoveAt(i);
                }
            }
        }

        public void ClearNestedTooltipsControls()
        {
            for (int i = nested_controls.Count - 1; i >= 0; i--)
            {
                if (nested_controls[i].tooltip)
                {
                    nested_controls[i].Close(this);
                    nested_controls.RemoveAt(i);
                }
            }
        }

        public bool RemoveNestedControls(IControl control)
        {
            NestedControl remove_control = null;
            for (int i = 0; i < nested_controls.Count; i++)
            {
                if (nested_controls[i].Control == control)
                {
                    remove_control = nested_controls[i];
                    break;       
                }
            }
            if(remove_control == null)
            {
                return false;
            }
            // Closes the entry and each of its ancestors up to the root. Its descendants are not
            // touched here, but the prune below closes them because their parent now fails Valid.
            while (remove_control != null)
            {
                remove_control.Close(this);
                remove_control = remove_control.Parent;
            }
            UpdateNestedControls();

            return true;
        }

        public bool RemoveNestedControlsByParent(IControl parent)
        {
            NestedControl remove_control = null;
            for (int i = 0; i < nested_controls.Count; i++)
            {
                // && binds tighter than ||, so this matches a direct child of parent's popup or
                // any entry opened by parent. Only the first match and its ancestors are closed.
                if (nested_controls[i].Parent != null && nested_controls[i].Parent.Control == parent || nested_controls[i].Main_parent == parent)
                {
                    remove_control = nested_controls[i];
                    break;
                }
            }
            if (remove_control == null)
            {
                return false;
            }
            while (remove_control != null)
            {
                remove_control.Close(this);
                remove_control = remove_control.Parent;
            }
            UpdateNestedControls();
            return true;
        }

        /// <summary>
        /// Walks up the control tree from parent itself and returns the first control that is an
        /// open popup, or null if there is none.
        /// </summary>
        public IControl GetNestedParent(IControl parent)
        {
            IControl nested_parent = parent;
            while(nested_parent != null)
            {
                for(int i = 0; i < nested_controls.Count; i++)
                {
                    if(nested_controls[i].Control == nested_parent)
                    {
                        return nested_parent;
                    }
                }
                nested_parent = nested_parent.Parent;
            }
            return null;
        }

        public void Focus(IControl control)
        {
            if(Focused == control)
            {
                return;
            }
            Focused?.LoseFocus();
            // A null or non-focusable control clears focus once the old control has lost it.
            if (control != null && control.can_focus)
            {
                Focused = control;
                Focused.GetFocus();
            }
            else
            {
                Focused = null;
            }
        }

        public void SetSamplerState(SamplerState sampler)
        {
            if(sampler_state == sampler)
            {
                return;
            }
            // Pending sprites are flushed first so they draw with the old sampler.
            DrawBatch();
            sampler_state = sampler;
            Batch.SetUpDraw(null, rasterizer_state, sampler_state, null);
        }

        /// <summary>
        /// Searches from the end, so the most recently tagged match wins.
        /// </summary>
        public IControl GetTagged(short tag)
        {
            for (int i = tagged.Count - 1; i >= 0; i--)
            {
                if (tagged[i].Tag == tag)
                {
                    return tagged[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the offset-th match counted from the start: with tags 5, 3, 5, 5, tag 5 and
        /// offset 1 give the third control.
        /// </summary>
        public IControl GetTagged(short tag, int offset)
        {
            for (int i = 0; i < tagged.Count; i++)
            {
                if (tagged[i].Tag == tag)
                {
                    if (offset == 0)
                    {
                        return tagged[i];
                    }
                    offset--;
                }
            }
            return null;
        }

        /// <summary>
        /// Drops controls that have left this handler or are closing.
        /// </summary>
        private void UpdateTagged()
        {
            for (int i = tagged.Count - 1; i >= 0; i--)
            {
                if (tagged[i].Ui != this || tagged[i].closing)
                {
                    tagged.RemoveAt(i);
                }
            }
        }


        /// <summary>
        /// Same walk as GetNestedParent, but returns parent itself when no ancestor is an open
        /// popup.
        /// </summary>
        private IControl GetTooltipNestedParent(IControl parent)
        {
            IControl current = parent;
            while (current != null)
            {
                for (int i = 0; i < nested_controls.Count; i++)
                {
                    if (nested_controls[i].Control == current)
                    {
                        return current;
                    }
                }
                current = current.Parent;
            }
            return parent;
        }

        private void UpdateOnMousePress()
        {
            // Each entry records whether the press fell inside it, so a press outside closes
            // entries with check_for_mouse_over during the prune.
            for (int i = 0; i < nested_controls.Count; i++)
            {
                nested_controls[i].GetIfIntersects(Mouse);
            }
            UpdateNestedControls();
        }

        private void UpdateNestedControls()
        {
            GameEngine last = GameEngine.Last;
            // While Alt, the middle button or more than half of the right trigger is held, invalid
            // entries stay open, though already closed ones are still removed. Without a
            // GameEngine.Last nothing counts as held.
            bool control_down = last != null && (last.Keys.Alt || Mouse.Button == MouseButton.Middle || last.Keys.Game_pad.Trigger_right.current > 0.5f);
            if (!control_down)
            {
                for (int i = 0; i < nested_controls.Count; i++)
                {
                    // Entries are checked in list order, with parents before children, so a parent
                    // closed in this pass makes its children fail in the same pass.
                    if (!nested_controls[i].Valid(this))
                    {
                        if (nested_controls[i].tooltip)
                        {
                            // Tooltips get a grace period: at 60 frames per second, about six
                            // frames of invalid time add up to 0.1 seconds.
                            nested_controls[i].invalid_timer += Frame_time;
                            if (nested_controls[i].invalid_timer < NestedControl.Tooltip_timer)
                            {
                                continue;
                            }
                        }
                        nested_controls[i].Close(this);
                    }
                }
            }
            // Walks backwards so RemoveAt does not skip the following entry.
            for (int i = nested_controls.Count - 1; i >= 0; i--)
            {
                if (nested_controls[i].Control == null)
                {
                    nested_controls.RemoveAt(i);
                }
            }
        }

        private void PrepareDraw()
        {
            // Both sampler slots are set to linear wrap first. The batch is then set up with the
            // scissor-enabled rasterizer and the chosen sampler state.
            Device.SamplerStates[0] = SamplerState.LinearWrap;
            Device.SamplerStates[1] = SamplerState.LinearWrap;
            Batch.UpdateMatrix((int)rectangle.local.width, (int)rectangle.local.height, true);
            Multi_batch.UpdateMatrix((int)rectangle.local.width, (int)rectangle.local.height, true);
            Batch.SetUpDraw(null, rasterizer_state, sampler_state, null);
        }

        /// <summary>
        /// Draws everything queued in layer 0, then clears the buffer and the batch for their next
        /// use. SetSamplerState also calls this partway through a draw.
        /// </summary>
        internal void DrawBatch()
        {
            Batch.Layers[0].PrepareShader();
            Batch.Layers[0].FillBufferOrDraw(buffer);
            buffer.Draw(Batch.Layers[0].Effect);
            buffer.Clear();
            Batch.Clear();
        }

        internal void MouseChangeFocus()
        {
            Focus(Mouse.Control);
        }
    }
}
