using Microsoft.Xna.Framework;

namespace JALVOTRO.UI.Control
{
    /// <summary>
    /// Where one item of a Grid sits: its first cell, how many columns and rows it spans, and the
    /// cell area worked out by the last layout (location relative to the grid, zoomed units).
    /// </summary>
    public class GridControl
    {
        public IControl control;
        public int column;
        public int row;
        public int column_span;
        public int row_span;
        public Vector2 location;
        public Vector2 size;

        public GridControl(IControl control, int column, int row, int column_span, int row_span)
        {
            this.control = control;
            this.column = column;
            this.row = row;
            this.column_span = column_span;
            this.row_span = row_span;
        }
    }
}
