/*
 * Holds an ordered list of child controls through ControlCollectionHandler and forwards update,
 * sizing, drawing, hit testing, UI attachment and closing to them. Children are drawn from first
 * to last, so later ones paint over earlier ones, and they are hit-tested from last to first, so
 * the topmost child wins. Each child is drawn and tested at this control's location plus
 * GetItemOffset, which subclasses override to lay children out.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using PriraVio.Utility;

namespace JALVOTRO.UI.Control
{
    public class ControlCollection : IControl
    {
        protected ControlCollectionHandler items;
        /// <summary>
        /// Routes to the handler's cursor, so Remove, MoveToTop and MoveToBottom called during a
        /// child's Update can shift the loop position as the list changes.
        /// </summary>
        private int c { get => items.c; set => items.c = value; }
        protected IControl Last => items.Last;
        internal bool update_children_size = true;
        /// <summary>
        /// When false, Update, Close, AttachUI, DetatchUI, MakeDirtyDraw and EndDraw stop at this
        /// control and leave the children untouched.
        /// </summary>
        public bool update_children = true;
        /// <summary>
        /// Draws only the children whose draw rectangle intersects the parent's draw rectangle.
        /// </summary>
        public bool draw_only_on_parent;
        /// <summary>
        /// While culling, stops at the first child outside the cull area that comes after a drawn
        /// one, so the later children are neither tested nor drawn.
        /// </summary>
        public bool Optimized;
        /// <summary>
        /// On by default: when no child is hit, GetCollision returns null instead of this control,
        /// letting the point fall through.
        /// </summary>
        public bool mouse_pass;
        /// <summary>
        /// Tests the children even when the point lies outside this control's own bounds.
        /// </summary>
        public bool always_collide;
        public int Count => items.Count;
        public IControl this[int i] => items[i];
        public IControl[] Items => items.Items;
        public ControlCollection(ContentRectangle rectangle) : base(rectangle)
        {
            items = new ControlCollectionHandler(this);
            mouse_pass = true;
        }
        public virtual void Transfer(IControl item)
        {
            items.Transfer(item);
        }
        public virtual bool Remove(IControl item)
        {
            return items.Remove(item);
        }
        public virtual void MoveAbove(IControl a, IControl b)
        {
            items.MoveAbove(a, b);
        }
        public virtual void ChangePlaces(IControl a, IControl b)
        {
            items.ChangePlaces(a, b);
        }
        public virtual void MoveToTop(IControl item)
        {
            items.MoveToTop(item);
        }
        public virtual void MoveToBottom(IControl item)
        {
            items.MoveToBottom(item);
        }
        public virtual int Find(IControl item)
        {
            return items.Find(item);
        }
        public virtual void Clear()
        {
            items.Clear();
        }
        /// <summary>
        /// Runs from the end, so a child that leaves the list during the call does not shift the
        /// indices still to visit.
        /// </summary>
        public void ClearWithAnimation()
        {
            for (int i = Count - 1; i >= 0; i--)
            {
                items[i].CloseWithAnimation(true);
            }
        }
        public override void CloseWithAnimation(bool close_if_no_animation = true)
        {
            base.CloseWithAnimation(close_if_no_animation);
            for (int i = Count - 1; i >= 0; i--)
            {
                items[i].CloseWithAnimation(false);
            }
        }
        public override void Close(bool keep_parent = false)
        {
            if (update_children)
            {
                for (int i = Count - 1; i >= 0; i--)
                {
                    items[i].Close(true);
                }
            }
            base.Close(keep_parent);
        }
        public ControlEnumerator GetEnumerator() => items.GetEnumerator();
        internal override void Update()
        {
            base.Update();
            if (update_children)
            {
                // Loops on the shared cursor rather than on a local index, so list changes made by
                // a child's Update move the loop with them.
                for (c = 0; c < Count; c++)
                {
                    items[c]?.Update();
                }
            }
        }
        protected override void DoUpdateSize(ContentRectangle? reference = null)
        {
            base.DoUpdateSize(reference);
            if (update_children_size)
            {
                for (int i = 0; i < Count; i++)
                {
                    items[i]?.UpdateSize();
                }
            }
        }
        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            // A fully transparent result skips this control and all of its children.
            if (opacity * this.opacity <= 0)
            {
                return;
            }
            // An absolute control ignores the inherited offset and draws at its own global
            // location, while a relative one adds its location after base.Draw; e.g. offset (100,
            // 50) and location (10, 20) give children (110, 70) plus their item offset.
            if (rectangle.absolute_position)
            {
                offset = rectangle.global.Location;
            }
            base.Draw(layer, opacity, offset);
            if (!rectangle.absolute_position)
            {
                offset += rectangle.global.Location;
            }
            if (draw_only_on_parent)
            {
                DrawCulled(layer, opacity, offset, Parent.GetRectangle().GetDrawRectangle(offset - rectangle.global.Location));
            }
            else
            {
                for (int i = 0; i < Count; i++)
                {
                    // Children receive the combined opacity of this control and its ancestors.
                    items[i]?.Draw(layer, this.opacity * opacity, offset + GetItemOffset(items[i]));
                }
            }
        }
        void DrawCulled(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset, VectorRectangle cull)
        {
            bool active = false;
            for (int i = 0; i < Count; i++)
            {
                Vector2 item_offset = offset + GetItemOffset(items[i]);
                if (items[i].GetRectangle().GetDrawRectangle(item_offset).Intersects(cull))
                {
                    items[i]?.Draw(layer, this.opacity * opacity, item_offset);
                    active = true;
                }
                else if (Optimized & active)
                {
                    break;
                }
            }
        }
        internal override void AttachUI(UIHandler ui)
        {
            base.AttachUI(ui);
            if (update_children)
            {
                for (int i = 0; i < Count; i++)
                {
                    items[i].AttachUI(ui);
                }
            }
        }
        internal override void DetatchUI()
        {
            base.DetatchUI();
            if (update_children)
            {
                for (int i = 0; i < Count; i++)
                {
                    items[i].DetatchUI();
                }
            }
        }
        /// <summary>
        /// Lets a Transfer elsewhere take a child out of this list; the handler's Remove also
        /// clears the child's parent and closes it.
        /// </summary>
        internal override void RemoveItem(IControl control)
        {
            Remove(control);
        }
        /// <summary>
        /// Where an item sits inside this control, added to its own location when drawing and
        /// hit-testing; a Grid gives the item's cell and a Stack its place in the stack.
        /// </summary>
        protected virtual Vector2 GetItemOffset(IControl item)
        {
            return Vector2.Zero;
        }
        /// <summary>
        /// Moves the point into child space: an absolute control restarts from the global point,
        /// and then its own location and each child's item offset are subtracted before that child
        /// tests it.
        /// </summary>
        internal override IControl GetCollision(Vector2 location, Vector2 global)
        {
            if (always_collide || base.GetCollision(location, global) != null)
            {
                if (rectangle.absolute_position)
                {
                    location = global;
                }
                location -= rectangle.global.Location;
                for (int i = Count - 1; i >= 0; i--)
                {
                    if (items[i] != null)
                    {
                        IControl control = items[i].GetCollision(location - GetItemOffset(items[i]), global);
                        if (control != null)
                        {
                            return control;
                        }
                    }
                }
                return mouse_pass ? null : this;
            }
            return null;
        }
        public override void MakeDirtyDraw()
        {
            base.MakeDirtyDraw();
            if (update_children)
            {
                for (int i = 0; i < Count; i++)
                {
                    items[i]?.MakeDirtyDraw();
                }
            }
        }
        internal override void EndDraw()
        {
            base.EndDraw();
            if (update_children)
            {
                for (int i = 0; i < Count; i++)
                {
                    items[i]?.EndDraw();
                }
            }
        }
    }
}
