using IXVIRO.UI;
using JALVOTRO.UI.Control;

namespace IXVIRO.GameWorld.Tutorial;

/// <summary>
/// Item added to Tutorial
/// </summary>
public interface ITutorialItem
{
    /// <summary>
    /// Optional control to reference, marking errors if removed
    /// </summary>
    IControl Control { get; set; }
    /// <summary>
    /// Tooltip added to explain the item
    /// </summary>
    TooltipPreset Tooltip { get; }
    /// <summary>
    /// Name of the item
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Whether the item marks a finish to the Tutorial or not
    /// </summary>
    bool Finished { get; }

    /// <summary>
    /// Adds UI items to then be used by the tooltip
    /// </summary>
    void FillTooltip(TooltipPreset tooltip);
    /// <summary>
    /// If an item must close, this method triggers
    /// </summary>
    void Close();
}
