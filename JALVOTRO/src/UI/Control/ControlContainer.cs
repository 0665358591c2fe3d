/*
 * Hosts at most one content control, drawing it at this container's location and, if asked,
 * clipping it to the padded area. Content is either owned, with its Parent set here by
 * TransferContent, or only shown, via TransferContentNoParent. Owned content is closed, animated
 * and detached along with the container, while shown content is just dropped from the reference;
 * sizing, updates, attachment and drawing reach both kinds. Hit tests go to the content first and
 * can be vetoed by the collides predicate.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using PriraVio.Utility;

namespace JALVOTRO.UI.Control
{
    public class ControlContainer : IControl
    {
        public bool mouse_pass;
        protected IControl content;
        protected bool use_scissors;
        /// <summary>
        /// Only a real change marks the drawing dirty.
        /// </summary>
        public bool Use_scissors { get => use_scissors; set {
                if(use_scissors == value)
                {
                    return;
                }
                use_scissors = value;
                MakeDirtyDraw();
            } }
        public IControl Content => content;
        /// <summary>
        /// When false, Draw skips the container's own base drawing and draws only the content.
        /// </summary>
        protected bool use_draw_base = true;
        public ControlEvent OnContentSet;
        public ControlEvent OnContentUnset;
        /// <summary>
        /// Given this container; returning false makes both the container and its content ignore
        /// the point.
        /// </summary>
        public System.Func<IControl,bool> collides;
        public ControlContainer(ContentRectangle rectangle) : base(rectangle)
        {
        }
        /// <summary>
        /// The control first leaves its old parent and the current content is removed, and closed
        /// if owned; then the control is detached from its previous UI and attached to this one
        /// before OnContentSet fires.
        /// </summary>
        public virtual void TransferContent(IControl control)
        {
            if (control.Parent != null)
            {
                control.Parent.RemoveItem(control);
            }
            RemoveContent();
            content = control;
            content.DetatchUI();
            content.Parent = this;
            content.dirty_size = true;
            content.AttachUI(Ui);
            OnContentSet.Invoke();
        }
        /// <summary>
        /// Shows a control without taking ownership: its parent and UI stay as they were, so
        /// closing this container will not close it.
        /// </summary>
        public virtual void TransferContentNoParent(IControl control)
        {
            RemoveContent();
            content = control;
            content.dirty_size = true;
            OnContentSet.Invoke();
        }
        public virtual void RemoveContent()
        {
            if (content == null)
            {
                return;
            }
            RemoveItem(content);
        }
        /// <summary>
        /// Owned content animates its close with false, and content owned elsewhere is only
        /// forgotten.
        /// </summary>
        public override void CloseWithAnimation(bool close_if_no_animation = true)
        {
            base.CloseWithAnimation(close_if_no_animation);
            if (content != null && content.Parent == this)
            {
                content.CloseWithAnimation(false);
            }
            else
            {
                content = null;
            }
        }
        public override void Close(bool keep_parent = false)
        {
            if (content != null && content.Parent == this)
            {
                content?.Close(true);
            }
            else
            {
                content = null;
            }
            base.Close(keep_parent);
        }
        /// <summary>
        /// Closes the content whether or not this container owns it.
        /// </summary>
        public void CloseContent()
        {
            content?.Close();
        }
        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            // With no content nothing is drawn at all, not even the container's own base drawing.
            if (content == null || opacity * this.opacity <= 0)
            {
                return;
            }
            if (rectangle.absolute_position)
            {
                offset = rectangle.global.Location;
            }
            if (use_draw_base)
            {
                base.Draw(layer, opacity, offset);
            }
            if (use_scissors)
            {
                // Pending geometry is flushed before the scissor changes, because the scissor
                // rectangle applies to draws issued after it is set; intersecting with the current
                // scissor keeps nested containers inside outer clipping.
                Ui.DrawBatch();
                Rectangle last = Ui.Device.ScissorRectangle;
                Rectangle scissors = GetIntersection(rectangle.GetScissors(offset), last);
                if (!rectangle.absolute_position)
                {
                    offset += rectangle.global.Location;
                }
                // An empty intersection draws nothing, and since the scissor has not been changed
                // yet there is nothing to restore.
                if (scissors.Width <= 0 || scissors.Height <= 0)
                {
                    return;
                }
                Ui.Device.ScissorRectangle = scissors;
                content.Draw(layer, this.opacity * opacity, offset);
                // Flushes the clipped content before the previous scissor is restored.
                Ui.DrawBatch();
                Ui.Device.ScissorRectangle = last;
            }
            else
            {
                if (!rectangle.absolute_position)
                {
                    offset += rectangle.global.Location;
                }
                content.Draw(layer, this.opacity * opacity, offset);
            }
        }
        /// <summary>
        /// Trims a to b edge by edge; e.g. a at (0, 0) sized 100 by 100 and b at (20, 10) sized 50
        /// by 50 give (20, 10) sized 50 by 50. Without overlap the width or height ends at zero or
        /// below, which Draw checks.
        /// </summary>
        private Rectangle GetIntersection(Rectangle a, Rectangle b)
        {
            if (a.X < b.X)
            {
                int x = b.X - a.X;
                a.X += x;
                a.Width -= x;
            }
            if (a.Y < b.Y)
            {
                int y = b.Y - a.Y;
                a.Y += y;
                a.Height -= y;
            }
            if (a.Right > b.Right)
            {
                int right = a.Right - b.Right;
                a.Width -= right;
            }
            if (a.Bottom > b.Bottom)
            {
                int bottom = a.Bottom - b.Bottom;
                a.Height -= bottom;
            }
            return a;
        }
        internal override void AttachUI(UIHandler ui)
        {
            base.AttachUI(ui);
            // Content is attached whether or not it is owned, unlike in DetatchUI below.
            content?.AttachUI(ui);
        }
        protected override void DoUpdateSize(ContentRectangle? reference = null)
        {
            base.DoUpdateSize(reference);
            content?.UpdateSize();
        }
        internal override void RemoveItem(IControl control)
        {
            // Other controls are ignored. For the content, the reference is cleared and
            // OnContentUnset fires even when it is owned elsewhere, but only owned content loses
            // its parent and is closed.
            if (control == content)
            {
                content = null;
                if (control.Parent == this)
                {
                    control.Parent = null;
                    control.Close();
                }
                OnContentUnset.Invoke();
            }
        }
        public override void MakeDirtyDraw()
        {
            base.MakeDirtyDraw();
            content?.MakeDirtyDraw();
        }
        internal override void DetatchUI()
        {
            base.DetatchUI();
            if (content != null && content.Parent == this)
            {
                content.DetatchUI();
            }
        }
        internal override void EndDraw()
        {
            base.EndDraw();
            content?.EndDraw();
        }
        internal override void Update()
        {
            base.Update();
            content?.Update();
        }
        /// <summary>
        /// Works like ControlCollection's test for one child: the point moves into content space,
        /// the content is tried first, and mouse_pass decides whether the container itself answers.
        /// </summary>
        internal override IControl GetCollision(Vector2 location, Vector2 global)
        {
            if(base.GetCollision(location, global) != null)
            {
                if (collides != null && !collides.Invoke(this))
                {
                    return null;
                }
                if(rectangle.absolute_position)
                {
                    location = global;
                }
                location -= rectangle.global.Location;
                if (content != null)
                {
                    IControl collide = content.GetCollision(location,global);
                    if (collide != null)
                    {
                        return collide;
                    }
                }
                return mouse_pass ? null : this;
            }
            return null;
        }
    }
}
