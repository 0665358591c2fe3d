/*
 * Builds a text-entry bar: a panel holding a left-aligned text block, with an optional placeholder
 * label drawn over it. The caller gets the text block through the out parameter and reads or edits
 * its text there.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using PriraVio.Utility;

namespace IXVIRO.UI;

public static class TypeBarUI
{
	public static IControl GetSearch(out TextBlock text_block, GameEngine engine)
	{
		// The placeholder is a search icon tag followed by the localized word, and the bar fills
		// its parent.
		string empty = "<!cicon_search> " + Localization.GetGeneral("search");
		return Get(ContentRectangle.Stretched, out text_block, engine, empty);
	}

	public static IControl Get(ContentRectangle rectangle, out TextBlock text_block, GameEngine engine, string? empty = null, bool more_languages = true)
	{
		Panel result = new Panel(rectangle, MainData.Panel_type)
		{
			use_multi_texture = true
		};
		ControlCollection controlCollection = new ControlCollection(ContentRectangle.Stretched);
		result.TransferContent(controlCollection);
		text_block = TextBlockPresets.Get("", engine);
		text_block.horizontal_alignment = HorizontalAlignment.Left;
		text_block.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content, 10000f, MainData.Margin_content);
		controlCollection.Transfer(text_block);
		if (more_languages)
		{
			TextBlockPresets.SetUpMoreLanguages(text_block, engine);
		}
		if (empty != null)
		{
			// Copied to a local because a lambda cannot capture an out parameter.
			TextBlock _block = text_block;
			Label _label = LabelPresets.GetBold(empty, engine);
			_label.Margin_local = new FloatSpace(MainData.Margin_content);
			// Set here so the first frame already matches the text; the update handler keeps it in
			// sync afterwards.
			_label.Opacity = ((_block.Text == "") ? 0.5f : 0f);
			controlCollection.Transfer(_label);
			_label.OnUpdate += delegate
			{
				// While the text block is not attached to a UI, the label keeps its last opacity.
				if (_block.Ui != null)
				{
					if (_block.Text != "")
					{
						_label.Opacity = 0f;
					}
					else
					{
						_label.Opacity = 0.5f;
					}
				}
			};
		}
		return result;
	}
}
