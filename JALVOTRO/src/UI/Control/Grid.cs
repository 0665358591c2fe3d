using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace JALVOTRO.UI.Control
{
    /// <summary>
    /// Places its items in cells of columns and rows. Each column and row is sized by its
    /// SizeType: Pixels takes its value (zoomed), Auto the largest item placed only in it (at most
    /// the space left), and Weight shares what is left of the padded area in proportion to the
    /// values. Items are laid out against their cell, so alignment and margins work inside the
    /// cell. Without a width of its own and not stretched, the grid is as wide as its Pixels and
    /// Auto columns.
    /// </summary>
    public class Grid : ControlCollection
    {
        private struct Line
        {
            public SizeType type;
            public float value;
            public float offset;
            public float size;
            public float auto;
        }

        private readonly List<Line> columns = new List<Line>();
        private readonly List<Line> rows = new List<Line>();
        private readonly Dictionary<IControl, GridControl> placement = new Dictionary<IControl, GridControl>();

        public int Columns_count => columns.Count;
        public int Rows_count => rows.Count;
        public int Items_count => Count;

        /// <summary>
        /// Every column and row starts as the given type with a value of 1.
        /// </summary>
        public Grid(ContentRectangle rectangle, int columns, int rows, SizeType type = SizeType.Weight) : base(rectangle)
        {
            // Items are sized by the layout against their cells.
            update_children_size = false;
            for (int i = 0; i < columns; i++)
                this.columns.Add(new Line() { type = type, value = 1 });
            for (int i = 0; i < rows; i++)
                this.rows.Add(new Line() { type = type, value = 1 });
        }

        public void SetColumn(int column, SizeType type, float value = 1)
        {
            columns[column] = new Line() { type = type, value = value };
            dirty_size = true;
        }
        public void SetRow(int row, SizeType type, float value = 1)
        {
            rows[row] = new Line() { type = type, value = value };
            dirty_size = true;
        }
        public void AddColumn(SizeType type, float value = 1)
        {
            columns.Add(new Line() { type = type, value = value });
            dirty_size = true;
        }

        public override void Transfer(IControl item)
        {
            Transfer(item, 0, 0, 1, 1);
        }
        public void Transfer(IControl item, int column = 0, int row = 0, int column_span = 1, int row_span = 1)
        {
            base.Transfer(item);
            placement[item] = new GridControl(item, column, row, column_span, row_span);
            dirty_size = true;
        }
        public override bool Remove(IControl item)
        {
            placement.Remove(item);
            return base.Remove(item);
        }
        public override void Clear()
        {
            placement.Clear();
            base.Clear();
        }

        public GridControl GetGridControl(IControl item)
        {
            placement.TryGetValue(item, out GridControl grid_control);
            return grid_control;
        }

        protected override void DoUpdateSize(ContentRectangle? reference = null)
        {
            // A grid given no width that is not stretched is as wide as its Pixels and Auto
            // columns, so that it can be aligned by them (a row of buttons on the right).
            bool fit = rectangle.local.width == 0 && horizontal_alignment != HorizontalAlignment.Stretch;
            if (fit)
                for (int i = 0; i < columns.Count; i++)
                    rectangle.local.width += columns[i].type == SizeType.Pixels ? columns[i].value : columns[i].type == SizeType.Auto ? GetAutoSize(i, true, 1) : 0;
            base.DoUpdateSize(reference);
            if (fit)
                rectangle.local.width = 0;
            float zoom = rectangle.global.zoom;
            Measure(columns, true, rectangle.global.width - rectangle.global.padding.Width, rectangle.global.padding.left, zoom);
            Measure(rows, false, rectangle.global.height - rectangle.global.padding.Height, rectangle.global.padding.top, zoom);
            foreach (GridControl item in placement.Values)
            {
                Vector2 column = GetArea(columns, item.column, item.column_span);
                Vector2 row = GetArea(rows, item.row, item.row_span);
                item.location = new Vector2(column.X, row.X);
                item.size = new Vector2(column.Y, row.Y);
            }
            for (int i = 0; i < Count; i++)
                items[i]?.UpdateSize();
        }

        /// <summary>
        /// An item of an Auto line that changed size during the update (a label given new text)
        /// moves the lines on the next layout.
        /// </summary>
        internal override void Update()
        {
            base.Update();
            if (!dirty_size && (AutoChanged(columns, true) || AutoChanged(rows, false)))
                dirty_size = true;
        }

        private bool AutoChanged(List<Line> lines, bool horizontal)
        {
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].type == SizeType.Auto && lines[i].auto != GetAutoSize(i, horizontal, rectangle.global.zoom))
                    return true;
            return false;
        }

        /// <summary>
        /// The cell is a rectangle of the cell's size at the grid's zoom, with no padding; its
        /// location is added separately through GetItemOffset.
        /// </summary>
        internal override ContentRectangle GetItemReference(IControl item)
        {
            GridControl grid_control = GetGridControl(item);
            if (grid_control == null)
                return rectangle;

            ContentRectangle cell = ContentRectangle.Zero;
            cell.global.width = grid_control.size.X;
            cell.global.height = grid_control.size.Y;
            cell.global.zoom = rectangle.global.zoom;
            return cell;
        }

        protected override Vector2 GetItemOffset(IControl item)
        {
            GridControl grid_control = GetGridControl(item);
            return grid_control == null ? Vector2.Zero : grid_control.location;
        }

        private void Measure(List<Line> lines, bool horizontal, float space, float start, float zoom)
        {
            float used = 0;
            float weights = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                Line line = lines[i];
                switch (line.type)
                {
                    case SizeType.Pixels:
                        line.size = line.value * zoom;
                        break;
                    case SizeType.Auto:
                        // Content larger than the grid is given only the space left.
                        line.auto = GetAutoSize(i, horizontal, zoom);
                        line.size = MathHelper.Min(line.auto, MathHelper.Max(0, space - used));
                        break;
                    case SizeType.Weight:
                        line.size = 0;
                        weights += line.value;
                        break;
                }
                used += line.size;
                lines[i] = line;
            }
            // Weighted lines share only what the others leave; with nothing left they get 0.
            float rest = MathHelper.Max(0, space - used);
            for (int i = 0; i < lines.Count; i++)
            {
                Line line = lines[i];
                if (line.type == SizeType.Weight && weights > 0)
                    line.size = rest * line.value / weights;
                line.offset = start;
                start += line.size;
                lines[i] = line;
            }
        }

        /// <summary>
        /// The largest total size (margins included) of the items that sit only in this line,
        /// from their local size, so it does not depend on the cell it produces.
        /// </summary>
        private float GetAutoSize(int index, bool horizontal, float zoom)
        {
            float size = 0;
            foreach (GridControl item in placement.Values)
            {
                if ((horizontal ? item.column : item.row) != index || (horizontal ? item.column_span : item.row_span) != 1)
                    continue;

                ContentRectangle rect = item.control.GetRectangle();
                float item_zoom = rect.absolute_zoom ? rect.local.zoom : rect.local.zoom * zoom;
                size = MathHelper.Max(size, (horizontal ? rect.local.Size_total.X : rect.local.Size_total.Y) * item_zoom);
            }
            return size;
        }

        /// <summary>
        /// Offset (X) and size (Y) of the lines from index over span; lines past the last one add
        /// nothing.
        /// </summary>
        private static Vector2 GetArea(List<Line> lines, int index, int span)
        {
            if (lines.Count == 0)
                return Vector2.Zero;
            if (index >= lines.Count)
                return new Vector2(lines[lines.Count - 1].offset + lines[lines.Count - 1].size, 0);

            int last = System.Math.Min(index + span, lines.Count) - 1;
            return new Vector2(lines[index].offset, lines[last].offset + lines[last].size - lines[index].offset);
        }
    }
}
