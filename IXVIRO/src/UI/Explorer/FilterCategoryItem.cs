/*
 * A filter item holds a name, a position ID, a match counter, a selected flag and a value that
 * ClearValue resets to its starting value.
 */
namespace IXVIRO.UI.Explorer;
public class FilterCategoryItem
{
    public int ID { get; private set; }
    public string Name { get; private set; }
    public long Value { get; private set; }
    public long Start_value { get; private set; }
    public int Count { get; private set; }
    public bool Selected { get; private set; }

    /// <summary>
    /// An item created without a value starts at -1. Because Value equals Start_value, HasSelected
    /// ignores it until SetValue changes it.
    /// </summary>
    public FilterCategoryItem(string name)
    {
        Name = name;
        Start_value = Value = -1;
    }
    public FilterCategoryItem(string name, long value)
    {
        Name = name;
        Start_value = Value = value;
    }

    public void SetID(int id)
    {
        ID = id;
    }
    public void SetValue(long value)
    {
        Value = value;
    }
    public void ClearValue()
    {
        Value = Start_value;
    }
    public void ResetCount()
    {
        Count = 0;
    }
    public void IncreaseCount()
    {
        Count++;
    }
    public void MarkSelected(bool selected)
    {
        Selected = selected;
    }
}
