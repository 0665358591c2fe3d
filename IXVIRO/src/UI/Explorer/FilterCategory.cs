/*
 * A filter category is a named group of items used in one of two ways. As a range, Items[0] and
 * Items[1] hold the bounds that MinMaxFits tests. As a set, items are toggled through Select. The
 * constructor numbers the items by position, and HasSelected treats the category as active if any
 * item is selected or has a changed value.
 */
using JALVOTRO.Engine;

namespace IXVIRO.UI.Explorer;
public class FilterCategory
{
    public string Name { get; private set; }
    public FilterCategoryItem[] Items { get; private set; }
    public string Type { get; private set; }

    public FilterCategory(string name, string type, params FilterCategoryItem[] items)
    {
        Name = name;
        Type = type;
        Items = items;
        for (int i = 0; i < Items.Length; i++)
        {
            Items[i].SetID(i);
        }
    }

    public bool MinMaxFits(int value)
    {
        return value >= Items[0].Value && value <= Items[1].Value;
    }
    public bool HasSelected()
    {
        for (int i = 0; i < Items.Length; i++)
        {
            if (Items[i].Selected || Items[i].Value != Items[i].Start_value)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Returns the selected positions joined by commas, so selecting items 0 and 2 gives "0,2", and
    /// no selection gives "".
    /// </summary>
    public string GetSelected()
    {
        string result = "";
        for (int i = 0; i < Items.Length; i++)
        {
            if (Items[i].Selected)
            {
                if (result != "")
                {
                    result += ",";
                }
                result += i.ToString();
            }
        }
        return result;
    }
    /// <summary>
    /// An out-of-range id clears the whole category. With Alt held, the chosen item becomes the
    /// only selected one; otherwise the chosen item is toggled.
    /// </summary>
    public void Select(int id)
    {
        if (id < 0 || id >= Items.Length)
        {
            Unselect();
            return;
        }

        if (GameEngine.Last.Keys.Alt)
        {
            Unselect();
            Items[id].MarkSelected(true);
            return;
        }

        Items[id].MarkSelected(!Items[id].Selected);
    }
    public void Unselect()
    {
        for (int i = 0; i < Items.Length; i++)
        {
            Items[i].MarkSelected(false);
            Items[i].ClearValue();
        }
    }
}
