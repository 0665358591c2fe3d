using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace JALVOTRO.UI.Control
{
    /// <summary>
    /// Places its items one after another in Content_direction, each by its total size (margins
    /// included). The stack takes the length of its items along that direction, and across it at
    /// least the size of its largest item.
    /// </summary>
    public class Stack : ControlCollection
    {
        public enum Direction
        {
            TopDown, DownTop, LeftRight, RightLeft
        }

        private Direction content_direction;
        private readonly Dictionary<IControl, Vector2> offsets = new Dictionary<IControl, Vector2>();

        public Direction Content_direction
        {
            get => content_direction;
            set
            {
                if (content_direction == value)
                    return;
                content_direction = value;
                dirty_size = true;
            }
        }
        private bool Vertical => content_direction == Direction.TopDown || content_direction == Direction.DownTop;

        public Stack(ContentRectangle rectangle) : base(rectangle)
        {
        }

        public override void Transfer(IControl item)
        {
            base.Transfer(item);
            dirty_size = true;
        }

        public Vector2 GetOffset(IControl item)
        {
            offsets.TryGetValue(item, out Vector2 offset);
            return offset;
        }

        protected override Vector2 GetItemOffset(IControl item)
        {
            return GetOffset(item);
        }

        /// <summary>
        /// Each item is laid out in its own slot, its own length along the stack and the stack's
        /// size across it, so its alignment acts only across the stack.
        /// </summary>
        internal override ContentRectangle GetItemReference(IControl item)
        {
            ContentRectangle slot = ContentRectangle.Zero;
            slot.global.width = Vertical ? rectangle.global.width : item.Size.X;
            slot.global.height = Vertical ? item.Size.Y : rectangle.global.height;
            slot.global.zoom = rectangle.global.zoom;
            return slot;
        }

        /// <summary>
        /// Items that changed size during the update move the others at once, and the stack is
        /// resized on its next layout.
        /// </summary>
        internal override void Update()
        {
            base.Update();
            if (Arrange() != rectangle.global.Size)
                dirty_size = true;
        }

        /// <summary>
        /// Items are sized against the stack first; when the stack's own size has to change to fit
        /// them, it is laid out once more at the new size.
        /// </summary>
        protected override void DoUpdateSize(ContentRectangle? reference = null)
        {
            base.DoUpdateSize(reference);
            Vector2 size = Arrange();
            float zoom = rectangle.global.zoom;
            if (zoom <= 0 || size == rectangle.global.Size)
                return;

            rectangle.local.width = size.X / zoom;
            rectangle.local.height = size.Y / zoom;
            base.DoUpdateSize(reference);
            Arrange();
        }

        /// <summary>
        /// Works out each item's offset and returns the size the stack needs, in zoomed units.
        /// </summary>
        private Vector2 Arrange()
        {
            offsets.Clear();
            float length = 0;
            float across = 0;
            for (int i = 0; i < Count; i++)
            {
                Vector2 item = items[i].Size;
                length += Vertical ? item.Y : item.X;
                across = MathHelper.Max(across, Vertical ? item.X : item.Y);
            }
            Vector2 size = rectangle.global.Size;
            if (Vertical)
                size = new Vector2(MathHelper.Max(size.X, across + rectangle.global.padding.Width), length + rectangle.global.padding.Height);
            else
                size = new Vector2(length + rectangle.global.padding.Width, MathHelper.Max(size.Y, across + rectangle.global.padding.Height));

            float position = 0;
            for (int i = 0; i < Count; i++)
            {
                Vector2 item = items[i].Size;
                switch (content_direction)
                {
                    case Direction.TopDown:
                        offsets[items[i]] = new Vector2(0, position);
                        position += item.Y;
                        break;
                    case Direction.DownTop:
                        position += item.Y;
                        offsets[items[i]] = new Vector2(0, length - position);
                        break;
                    case Direction.LeftRight:
                        offsets[items[i]] = new Vector2(position, 0);
                        position += item.X;
                        break;
                    case Direction.RightLeft:
                        position += item.X;
                        offsets[items[i]] = new Vector2(length - position, 0);
                        break;
                }
            }
            return size;
        }
    }
}
