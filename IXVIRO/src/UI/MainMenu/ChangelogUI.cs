/*
 * Builds the main-menu changelog screen from the nested entries in changelog.txt: top-level
 * versions, their sub-versions, sections and bullet lines. The constructor parses the file once,
 * then builds the frame, the title, the scrolling list and the back button. Populate rebuilds the
 * whole list after each expand or collapse click, and each row-adding helper passes a shared y
 * offset by ref. GetNewChanges uses the last-seen version stored in the settings to decide which
 * entries start expanded and have green buttons. Closing the screen stores the newest version, so
 * the next count is zero.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.DefReader;
using PriraVio.Utility;
using System;
using System.IO;

namespace IXVIRO.UI.MainMenu
{
	public class ChangelogUI
	{
		GameEngine engine;
		/// <summary>
		/// Outer stretched root shown by Open; its OnUpdate and OnClose handlers drive input and
		/// the seen-version save.
		/// </summary>
		ControlCollection main_control;
		/// <summary>
		/// Inner list inside the vertical scroll; created on the first Populate and cleared on each
		/// later one.
		/// </summary>
		ControlCollection main_collection;
		/// <summary>
		/// True only while the first top-level version and its first sub-entry are being built, so
		/// only that path is expanded by default.
		/// </summary>
		bool first;
		/// <summary>
		/// Key of the newest entry, "&lt;first version&gt;-&lt;its first child&gt;", written to the
		/// settings on close.
		/// </summary>
		string recent_changelog;
		/// <summary>
		/// Count of unseen entries still to be drawn; it is reset in Populate and counted down as
		/// headers are added.
		/// </summary>
		int new_changes;
		DefValueArray changelog;

		/// <summary>
		/// Reuses the feedback screen's content width so both menus line up.
		/// </summary>
		public static int Width => FeedbackUI.Width;
		public ChangelogUI(GameEngine engine)
		{
			StateLog.SetState("Entered Changelog");
			this.engine = engine;
			changelog = DefValueParser.Get(IXVIRO.GameWorld.GameScene.GetValidDataPath(engine) + "changelog.txt", true);
			recent_changelog = changelog.Children[0].Name + "-" + changelog.Children[0].Children[0].Name;
			GetMainControl();
			AddHeader(Localization.GetMainMenu("changelog"), MainData.Size_button, 0.7f);
			Populate();
			GetBackButton();
		}

		public static void Open(GameEngine engine)
		{
			MainMenuBack.Open(engine);
			MainMenuBack.Show(new ChangelogUI(engine).main_control);
		}

		/// <summary>
		/// Returns how many sub-entries in the file come before the stored "version-subversion"
		/// key. Example: versions A (3 children) and B (2 children), stored "B-x" with x at index 1
		/// in B: sum = 3, result 3 + 1 = 4. It returns 0 when the key is empty, the file is
		/// missing, the key does not split into exactly two parts, or no match is found.
		/// </summary>
		public static int GetNewChanges(GameEngine engine, DefValueArray changes = null)
		{
			if (Main.Settings.changelog == ""  || !File.Exists(GameScene.GetValidDataPath(engine) + "changelog.txt"))
				return 0;
			string[] parts = Main.Settings.changelog.Split('-');
			if (parts.Length != 2)
				return 0;
			int sum = 0;

			// The constructor passes its parsed tree here so the file is not read a second time.
			DefValueArray changelog = changes ?? DefValueParser.Get(GameScene.GetValidDataPath(engine) + "changelog.txt", true);
			int main_target = 0;
			for (int i = 0; i < changelog.Children.Count; i++)
			{
				if (changelog.Children[i].Name == parts[0])
				{
					main_target = i;
					break;
				}
			}
			// Index 0 also covers "not found", so a stored key in the newest version (as written
			// on close) always yields 0.
			if (main_target == 0)
				return sum;

			int new_main_target = main_target;
			sum = 0;
			for (int i = 0; i < new_main_target; i++)
				sum += changelog.Children[i].Children.Count;

			changelog = changelog.Children[new_main_target];
			for (int i = 0; i < changelog.Children.Count; i++)
			{
				if (changelog.Children[i].Name == parts[1])
					return sum + i;
			}
			return 0;
		}
		void Update()
		{
			// Once detached or fading out, the screen hides the cursor and ignores input.
			if (main_control.Ui == null || main_control.Closing)
			{
				main_control.Mouse_visible = false;
				return;
			}
			if (Main.BlockInput())
				return;
			if (Hotkeys.BackPressed())
				MainMenuUI.Open(engine);
		}
		void GetMainControl()
		{
			main_control = new ControlCollection(ContentRectangle.Stretched);
			main_control.Zoom_local = Main.Settings.ui_zoom;
			main_control.Opacity = 0;
			main_control.OnUpdate += Update;
			main_control.SetAnimation(AnimationPresets.Opacity(1, 0.1f));
			main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));

			Image image = new Image(ContentRectangle.Stretched, MainData.Panel_settings_shadow);
			image.Zoom_local = 10;
			main_control.Transfer(image);
			// Back panel is the content width plus a margin on each side, centred and full height.
			image = new Image(new ContentRectangle(0, 0, Width + MainData.Margin_content * 2, 0, 1), MainData.Panel_load_back);
			image.horizontal_alignment = HorizontalAlignment.Center;
			image.vertical_alignment = VerticalAlignment.Stretch;
			main_control.Transfer(image);

			// Marks everything as seen only on close, so green highlights stay visible for the
			// whole visit; the save is skipped when nothing changed.
			main_control.OnClose += () =>
			{
				if (Main.Settings.changelog == recent_changelog)
					return;
				Main.Settings.changelog = recent_changelog;
				Main.Settings.Save(engine);
			};
		}
		void GetBackButton()
		{
			Button button = ButtonPresets.GetSettings(new ContentRectangle(0, 0, Width / 2, MainData.Size_button * 2f), engine, out ControlCollection collection);
			button.horizontal_alignment = HorizontalAlignment.Center;
			button.vertical_alignment = VerticalAlignment.Bottom;
			button.Margin_local = new FloatSpace(MainData.Size_button);
			// Loads the gamepad icon for key 21 so the button hint matches the controller.
			ISpriteUI key = engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(engine.Keys.GetGamepadKey(21)));
			SettingsUI.SetUpBottomButton(collection, "go_back", key, engine);
			main_control.Transfer(button);

			button.OnButtonPress += () => MainMenuUI.Open(engine);
		}

		void AddHeader(string name, int y, float zoom = 0.7f)
		{
			ControlContainer cont = new ControlContainer(new ContentRectangle(0, y, Width, MainData.Size_button * 2f));
			cont.horizontal_alignment = HorizontalAlignment.Center;
			cont.Opacity = 0;
			main_control.Transfer(cont);

			y += (int)cont.Size_local_total.Y;
			Label text = LabelPresets.GetMainMenu(name, engine);
			text.horizontal_alignment = HorizontalAlignment.Center;
			text.Zoom_local = zoom;
			cont.TransferContent(text);

			cont.SetAnimation(AnimationPresets.Opacity(1, 0.5f, Keyframe.EaseOutCubic));
			cont.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
		}
		/// <summary>
		/// Rebuilds every row from scratch; it is called by the constructor and by every toggle
		/// handler.
		/// </summary>
		void Populate()
		{
			if (main_collection == null)
			{
				main_collection = new ControlCollection(ContentRectangle.Zero);
				main_collection.Margin_local = new FloatSpace(MainData.Size_button, 0);
				main_collection.horizontal_alignment = HorizontalAlignment.Stretch;
				main_collection.Optimized = true;
				ScrollSettings settings = ContentPreset.GetScrollSettings();
				settings.history = "changes";
				IControl control = ScrollPreset.GetVertical(new ContentRectangle(0, 0, Width - MainData.Size_button, 0, 1), main_collection, settings);
				control.horizontal_alignment = HorizontalAlignment.Center;
				control.vertical_alignment = VerticalAlignment.Stretch;
				control.Margin_local = new FloatSpace(0, MainData.Size_button * 3);
				main_control.Transfer(control);
			}
			else
				main_collection.Clear();

			// Recomputed on each rebuild because AddVersionHeader uses up the count while drawing.
			new_changes = GetNewChanges(engine, changelog);

			first = true;
			int pos = 0;
			for (int i = 0; i < changelog.Children.Count; i++)
			{
				AddVersionHeader(changelog.Children[i], ref pos, 1, "");
				first = false;
			}
			// The list height is the final y after all rows; the control two levels up is resized
			// so scrolling follows the new height.
			main_collection.Size_local = new Vector2(0, pos);
			main_collection.Parent.Parent.UpdateSize();
		}
		/// <summary>
		/// The colour is taken before the header reduces new_changes, so exactly the first
		/// new_changes entries come out green.
		/// </summary>
		Button GetButton(ContentRectangle rectangle, out ControlCollection content)
		{
			if (new_changes > 0)
				return ButtonPresets.GetGreen(rectangle, engine, out content);
			return ButtonPresets.GetBlue(rectangle, engine, out content);
		}
		/// <summary>
		/// nest 1 marks a top-level version whose children are sub-versions; nest 0 marks a
		/// sub-version whose children are sections. The history key is the chain of names, so equal
		/// names under different parents keep separate states. Trace with new_changes 4, A(3),
		/// B(2): A and its three children are green (4→1), B is green, B's first child is green
		/// (1→0), and B's second child is blue.
		/// </summary>
		void AddVersionHeader(DefValueArray item, ref int y, int nest, string history, int x = 0)
		{
			history += item.Name;
			// Default is open for the first entry or while unseen entries remain; a stored toggle
			// overrides it, and it is written back so it persists.
			bool expanded = UIHistory.Get<bool>(history, first || new_changes > 0);
			UIHistory.Add(history, expanded);

			Button button = GetButton(new ContentRectangle(0, y, MainData.Size_button, MainData.Size_button), out ControlCollection collection);
			button.horizontal_alignment = HorizontalAlignment.Stretch;
			button.Margin_local = new FloatSpace(x, 0, 0, 0);
			main_collection.Transfer(button);

			y += (int)button.Size_local_total.Y;
			// Captures this build's state, so a click stores its opposite and rebuilds.
			button.OnButtonPress += () =>
			{
				UIHistory.Add(history, !expanded);
				Populate();
			};

			Label text = LabelPresets.GetBold(item.Name, engine);
			text.Margin_local = new FloatSpace(MainData.Size_button + MainData.Margin_content);
			collection.Transfer(text);

			Image image = new Image(MainData.Panel_load_separator);
			image.horizontal_alignment = HorizontalAlignment.Stretch;
			image.vertical_alignment = VerticalAlignment.Center;
			image.Margin_local = new FloatSpace((MainData.Size_button * 2), 0, (MainData.Size_button * 2), 0);
			image.Opacity = 0.5f;
			image.Location_local = new Vector2(0, 1);
			collection.Transfer(image);

			image = new Image(expanded ? MainData.Icon_down : MainData.Icon_right);
			image.vertical_alignment = VerticalAlignment.Center;
			collection.Transfer(image);
			image.Location_local = new Vector2(MainData.Size_button / 2 - image.Size_local.X / 2, 0);
			// A collapsed version uses up all its children at once so later headers are not
			// wrongly green; a collapsed sub-version uses up one.
			if (!expanded)
			{
				if (nest > 0)
					new_changes -= item.Children.Count;
				else
					new_changes -= 1;
			}
			else if (nest > 0)
			{
				for (int i = 0; i < item.Children.Count; i++)
				{
					AddVersionHeader(item.Children[i], ref y, nest - 1, history, x + MainData.Margin_content);
					first = false;
				}
			}
			else
			{
				new_changes -= 1;
				PopulateChanges(item, ref y, history, x + MainData.Margin_content);
			}
		}

		/// <summary>
		/// Adds two full-width rows that copy this sub-version's notes to the clipboard in two
		/// markup styles.
		/// </summary>
		void GetCopyButtons(DefValueArray item, ref int y)
		{
			Button but_steam = ButtonPresets.TextCheat(new ContentRectangle(0, y, MainData.Size_button, MainData.Size_button), "Copy Steam", engine).Control;
			but_steam.horizontal_alignment = HorizontalAlignment.Stretch;
			but_steam.Margin_local = new FloatSpace(0, 0, 0, 0);
			main_collection.Transfer(but_steam);
			y += (int)but_steam.Size_local_total.Y;
			Button but_discord = ButtonPresets.TextCheat(new ContentRectangle(0, y, MainData.Size_button, MainData.Size_button), "Copy Discord", engine).Control;
			but_discord.horizontal_alignment = HorizontalAlignment.Stretch;
			but_discord.Margin_local = new FloatSpace(0, 0, 0, 0);
			main_collection.Transfer(but_discord);
			y += (int)but_discord.Size_local_total.Y;

			but_steam.OnButtonPress += () => CopySteam(item);
			but_discord.OnButtonPress += () => CopyDiscord(item);
		}
		/// <summary>
		/// Builds bracket-tag paragraphs with bold section names and dashed items; sections without
		/// items are left out.
		/// </summary>
		void CopySteam(DefValueArray item)
		{
			string text = "[p]" + item.Name + " is live![/p]";
			for (int i = 0; i < item.Children.Count; i++)
			{
				if (item.Children[i].Children.Count == 0)
					continue;
				text += "[p][b]" + item.Children[i].Name + ":[/b][/p]";
				for (int x = 0; x < item.Children[i].Children.Count; x++)
				{
					text += "[p]- " + item.Children[i].Children[x].Name + "[/p]";
				}
			}
			System.Windows.Forms.Clipboard.SetText(text, System.Windows.Forms.TextDataFormat.UnicodeText);
		}
		/// <summary>
		/// Builds a heading, bold section names and dash lists; trailing newlines are trimmed so
		/// the text ends on the last item.
		/// </summary>
		void CopyDiscord(DefValueArray item)
		{
			string text = "# " + item.Name + " is live!\n";
			for (int i = 0; i < item.Children.Count; i++)
			{
				if (item.Children[i].Children.Count == 0)
					continue;
				text += "\n**" + item.Children[i].Name + ":**\n";
				for (int x = 0; x < item.Children[i].Children.Count; x++)
				{
					text += "- " + item.Children[i].Children[x].Name + "\n";
				}
			}
			text = text.TrimEnd('\n');
			System.Windows.Forms.Clipboard.SetText(text, System.Windows.Forms.TextDataFormat.UnicodeText);
		}

		/// <summary>
		/// Lays out, in order: the date, the copy buttons, each section, then one blank row as a
		/// gap before the next header.
		/// </summary>
		void PopulateChanges(DefValueArray item, ref int y, string history, int x = 0)
		{
			AddDate(item.GetIntArray("date", new int[0]), ref y, history);
			GetCopyButtons(item, ref y);
			for (int i = 0; i < item.Children.Count; i++)
			{
				AddChangesHeader(item.Children[i], ref y, history, x);
			}
			AddSpace(ref y);
		}

		void AddDate(int[] date, ref int y, string history)
		{
			// The date is only shown when the "date" array has exactly three values; the default
			// empty array skips it.
			if (date.Length != 3)
				return;

			ControlCollection header = new ControlCollection(new ContentRectangle(0, y, 0, MainData.Size_button));
			header.horizontal_alignment = HorizontalAlignment.Stretch;
			main_collection.Transfer(header);

			y += (int)header.Size_local_total.Y;

			Label text = LabelPresets.GetDefault(StrConversions.Date(date[0], date[1], date[2]), engine, LabelPresets.Color_stats);
			text.horizontal_alignment = HorizontalAlignment.Center;
			header.Transfer(text);
		}
		void AddChangesHeader(DefValueArray item, ref int y, string history, int x = 0)
		{
			// Empty sections get no header.
			if (item.Children.Count == 0)
				return;

			AddLine(item.Name + ":", ref y, x, true);
			for (int i = 0; i < item.Children.Count; i++)
			{
				if (item.Children[i].Children.Count > 0)
					AddExpandableLine(item.Children[i], ref y, history, x + MainData.Margin_content);
				else
					AddLine(" <!cicon_ship_b> " + item.Children[i].Name, ref y, x + MainData.Margin_content, false);
			}
		}
		/// <summary>
		/// A bullet with children of its own; it has its own history key and defaults to open only
		/// along the first path.
		/// </summary>
		void AddExpandableLine(DefValueArray item, ref int y, string history, int x)
		{
			history += item.Name;

			Button button = ButtonPresets.GetBlue(new ContentRectangle(0, y, MainData.Size_button, MainData.Size_button), engine, out ControlCollection collection);
			button.horizontal_alignment = HorizontalAlignment.Stretch;
			button.Margin_local = new FloatSpace(x, 0, 0, 0);
			main_collection.Transfer(button);
			y += (int)button.Size_local_total.Y;

			bool expanded = UIHistory.Get<bool>(history, first);
			UIHistory.Add(history, expanded);

			// The icon is embedded as inline label markup using the sprite's name, not as a
			// separate image.
			Label text = LabelPresets.GetDefault(" <!c" + (expanded ? MainData.Icon_down : MainData.Icon_ship_b).Name + "> " + item.Name, engine, LabelPresets.Color_stats);
			collection.Transfer(text);

			button.OnButtonPress += () =>
			{
				UIHistory.Add(history, !expanded);
				Populate();
			};
			if (!expanded)
				return;
			for (int i = 0; i < item.Children.Count; i++)
			{
				if (item.Children[i].Children.Count > 0)
					AddExpandableLine(item.Children[i], ref y, history, x + MainData.Margin_content);
				else
					AddLine(" <!cicon_ship_b> " + item.Children[i].Name, ref y, x + MainData.Margin_content, false);
			}
		}
		/// <summary>
		/// Each row takes one button height at offset y. Wrapped text can be taller, so blank rows
		/// are reserved after it. Example: with a button height of 32 and text 80 high, lines = 2,
		/// so two spacer rows are added and three rows in all are reserved.
		/// </summary>
		void AddLine(string name, ref int y, int x, bool bold)
		{
			ControlCollection line = new ControlCollection(new ContentRectangle(0, y, 0, MainData.Size_button));
			line.horizontal_alignment = HorizontalAlignment.Stretch;
			line.Margin_local = new FloatSpace(x, 0, 0, 0);
			main_collection.Transfer(line);

			y += (int)line.Size_local_total.Y;
			if (bold)
			{
				Label text = LabelPresets.GetBold(name, engine);
				line.Transfer(text);
			}
			else
			{
				// The wrap width shrinks with the indent x so deeper bullets still fit inside the
				// scroll area.
				LongText text = LabelPresets.GetText(name, engine, Width - x - MainData.Size_button * 3);
				text.Margin_local = new FloatSpace(0, MainData.Margin_content);
				text.vertical_alignment = VerticalAlignment.Top;
				text.Color = LabelPresets.Color_stats;
				line.Transfer(text);
				int lines = (int)(text.GetSizeText.Y / MainData.Size_button);
				if (lines == 0)
					return;

				for (int i = 0; i < lines; i++)
				{
					AddSpace(ref y);
				}
			}
		}

		/// <summary>
		/// Adds an empty full-width row only to move y down by one row.
		/// </summary>
		void AddSpace(ref int y)
		{
			ControlCollection line = new ControlCollection(new ContentRectangle(0, y, 0, MainData.Size_button));
			line.horizontal_alignment = HorizontalAlignment.Stretch;
			main_collection.Transfer(line);

			y += (int)line.Size_local_total.Y;
			line.update_children = false;
		}
	}
}
