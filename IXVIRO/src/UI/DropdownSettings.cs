/*
 * Holds the configuration for one dropdown list: its items, the selection callback, how the header
 * is worked out, placement and look flags, and an optional factory for item controls. DropdownUI
 * reads these fields and writes main_control back.
 */
using PriraVio.Utility;
using JALVOTRO.UI.Control;

namespace IXVIRO.UI
{
    public class DropdownSettings
    {
        public IControl main_control;

        public GrowArray<SimpleDropdownItem> Items { get; private set; }
        public System.Action<SimpleDropdownItem> On_select { get; private set; }
        public System.Func<int> get_current;
        public string header;

        public bool placement_invert;
        public bool on_sides;
        public bool search;
        public byte type;
        public bool find_selection_on_close;
        public int height;

        public IControl content;

        public System.Func<int, IControl> Get_control;

        public DropdownSettings(string header, GrowArray<SimpleDropdownItem> items, System.Action<SimpleDropdownItem> on_select)
        {
            this.header = header;
            Items = items;

            On_select = on_select;
        }

        /// <summary>
        /// Used when the header should show the currently selected item; header stays null unless
        /// set afterwards.
        /// </summary>
        public DropdownSettings(System.Func<int> get_current, GrowArray<SimpleDropdownItem> items, System.Action<SimpleDropdownItem> on_select)
        {
            this.get_current = get_current;
            Items = items;

            On_select = on_select;
        }

        public void Sort()
        {
            // Sorts ascending by Text; the comparer returns true when a orders before b.
            Items.Sort((a, b) => a.Text.CompareTo(b.Text) < 0);
        }

        /// <summary>
        /// Returns the text of the first item whose Id matches get_current's value. Otherwise it
        /// returns header, or an empty string when header is null.
        /// </summary>
        public string GetHeader()
        {
            if (get_current != null)
            {
                int id = get_current.Invoke();

                for (int j = 0; j < Items.Count; j++)
                {
                    if (id == Items[j].Id)
                        return Items[j].Text;
                }
            }

            return header ?? "";
        }
    }
}
