using JALVOTRO.UI.Control;

namespace IXVIRO.UI;

/// <summary>
/// structure that holds a control and a tag
/// </summary>
public struct NamedControl {

	public IControl Control { get; private set; }
	public string Tag { get; private set; }

	/// <summary>
	/// Both values are fixed at construction, and a default instance holds null for both.
	/// </summary>
	public NamedControl(IControl control, string tag) {
		Control = control;
		Tag = tag;
	}
}
