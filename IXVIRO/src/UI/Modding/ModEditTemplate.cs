/*
 * Builds a vertical editing form for a mod header inside a given parent collection, stacking each
 * row under the previous one by means of a running pixel offset. Subclasses call the Add methods
 * in order; each one builds a labelled editor bound to a getter and setter pair, and AddControl
 * places it at the current offset and then advances that offset by the row's zoomed height.
 * StartOutline and EndOutline wrap a run of rows in a coloured frame and indent them by nesting
 * depth. ResizeControls restacks every row after one of them changes height, and UpdateParent
 * copies the final offset into the parent's height.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.Utility;
using Label = JALVOTRO.UI.Control.Label;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.UI.Modding
{
	/// <summary>
	/// Abstract base: subclasses build the rows. Collection exists only after the constructor has
	/// run GetMainControl, so no row can be added before then.
	/// </summary>
	public abstract class ModEditTemplate
	{
		/// <summary>
		/// Outer container whose height UpdateParent keeps equal to the stacked content; the main
		/// Collection is placed inside it.
		/// </summary>
		private ControlCollection parent;
		/// <summary>
		/// Running vertical offset in unzoomed pixels where the next row goes; every Add and
		/// outline call advances it, and Reset and ResizeControls set it back to zero.
		/// </summary>
		private int y;
		/// <summary>
		/// Stack of outlines that are still open. Its Count is the current nesting depth, which
		/// sets the indent of new rows, and EndOutline pops by decrementing Count.
		/// </summary>
		private GrowArray<Outline> outlines;
		/// <summary>
		/// Every outline started, open or closed, kept so that ResizeControls can spot frame
		/// controls and resize each frame at its closing row.
		/// </summary>
		private GrowArray<Outline> finished_outlines;

		public ModHeader Header { get; private set; }
		public GameEngine Engine { get; private set; }
		/// <summary>
		/// Current outline nesting depth, zero when no outline is open.
		/// </summary>
		public int Outlines => outlines.Count;

		protected ControlCollection Collection { get; private set; }

		protected ModEditTemplate(ModHeader header, ControlCollection parent, GameEngine engine)
		{
			this.Header = header;
			this.Engine = engine;
			this.parent = parent;

			outlines = new GrowArray<Outline>(8);
			finished_outlines = new GrowArray<Outline>(8);

			UpdateParent();
			GetMainControl();
		}

		/// <summary>
		/// Empties the form and restarts stacking at the top; the two outline lists are left as
		/// they are.
		/// </summary>
		protected void Reset()
		{
			Collection.Clear();
			y = 0;
		}
		/// <summary>
		/// Recomputes every row's position from the top, for example after an editable description
		/// or preview image changes height. A frame control advances the offset by one button
		/// height for its title. Any other row advances it by its zoomed height, after which each
		/// outline whose End equals this row index is closed again by the same spacing that
		/// EndOutline uses. The parent's height is not updated here.
		/// </summary>
		protected void ResizeControls()
		{
			y = 0;
			for (int i = 0; i < Collection.Count; i++)
			{
				// Locations are stored in the control's own zoom, so the offset is divided by
				// Zoom_local; a row at offset 300 with zoom 1.5 is placed at 200.
				Collection[i].Location_local = new Vector2(0, y / Collection[i].Zoom_local);
				if (finished_outlines.Contains(c => c.Control == Collection[i]))
				{
					y += MainData.Size_button;
				}
				else
				{
					y += (int)(Collection[i].Size_local_total.Y * Collection[i].Zoom_local);
					// The loop runs backwards because a nested outline is started after its
					// enclosing one. When both close on the same row, the inner frame is sized
					// first, and the outer frame then spans the inner frame's trailing gap too.
					for (int index = finished_outlines.Count - 1; index >= 0; index--)
					{
						if (finished_outlines[index].End != i) continue;
						IControl control = finished_outlines[index].Control;
						y += MainData.Size_button / 2;
						control.Size_local = new Vector2(0, y - control.Location_local.Y);
						y += MainData.Size_button;
					}
				}
			}
		}
		/// <summary>
		/// Sets the parent's height to the stacked offset and asks its grandparent to lay out
		/// again. The parent must therefore have two levels of ancestors. The constructor calls
		/// this with an offset of zero.
		/// </summary>
		protected void UpdateParent()
		{
			parent.Size_local = new Vector2(0, y);
			parent.Parent.Parent.UpdateSize();
		}

		/// <summary>
		/// Opens a frame with a centred bold title and a tinted highlight panel behind the rows
		/// that follow. Every row added before the matching EndOutline is indented one level
		/// deeper.
		/// </summary>
		public void StartOutline(string name, Color color)
		{
			y += MainData.Size_button / 2;
			ControlCollection collection = new ControlCollection(new ContentRectangle(0, y, 0, 0));
			collection.horizontal_alignment = HorizontalAlignment.Stretch;
			// The frame is inset by the current depth on the left and by one more step on the
			// right. At depth 1 with a Margin_content of 10, it is inset 10 on the left and 20 on
			// the right.
			collection.Margin_local = new FloatSpace(MainData.Margin_content * outlines.Count, 0, MainData.Margin_content * outlines.Count + MainData.Margin_content, 0);

			Label label = LabelPresets.GetBold(name, Engine, color);
			label.horizontal_alignment = HorizontalAlignment.Center;
			label.vertical_alignment = VerticalAlignment.Top;
			label.Margin_local = new FloatSpace(MainData.Margin_content, 0);
			collection.Transfer(label);

			ISpriteUI panel = MainData.Panel_highlight;
			Image image = new Image(ContentRectangle.Stretched, panel);
			image.Color = color;
			// The panel starts half a button below the frame's top, so the title sits across the
			// panel's upper edge.
			image.Margin_local = new FloatSpace(0, MainData.Size_button / 2, 0, 0);
			collection.Transfer(image);

			// The start index is the index of the last existing row, because the frame itself is
			// about to be added at Collection.Count. EndOutline replaces it later.
			outlines.Add(new Outline(collection, Collection.Count - 1));
			finished_outlines.Add(outlines.Last);
			AddControl(collection);
			// Leaves one button height inside the frame for the title before the first content
			// row.
			y += MainData.Size_button;
		}
		/// <summary>
		/// Closes the innermost open outline: records the last added row as its end, pops it,
		/// stretches its frame down to the current offset plus half a button, and leaves a
		/// button-height gap below. A StartOutline call must precede it, because Last is read from
		/// the open stack.
		/// </summary>
		public void EndOutline()
		{
			y += MainData.Size_button / 2;
			IControl control = outlines.Last.Control;
			outlines.Last.SetEnd(Collection.Count - 1);
			outlines.Count--;
			// Frame height is the distance from the frame's top to the current offset, so it
			// covers every row added since StartOutline plus the bottom padding.
			control.Size_local = new Vector2(0, y - control.Location_local.Y);
			y += MainData.Size_button;
		}

		/// <summary>
		/// Single placement point for every row. The control's position is set from the running
		/// offset, the offset grows by the control's zoomed total height, and the control is moved
		/// into Collection.
		/// </summary>
		public void AddControl(IControl control)
		{
			control.Location_local = new Vector2(0, y / control.Zoom_local);
			y += (int)(control.Size_local_total.Y * control.Zoom_local);
			Collection.Transfer(control);
		}

		public void AddHeader(string text, Color? color = null)
		{
			Label label = LabelPresets.GetBold(text, Engine, color ?? LabelPresets.Color_main);
			label.horizontal_alignment = HorizontalAlignment.Center;

			ControlCollection collection = new ControlCollection(new ContentRectangle(0, 0, 0, MainData.Size_button));
			collection.horizontal_alignment = HorizontalAlignment.Stretch;
			collection.Transfer(label);

			AddControl(collection);
		}
		public void AddDescription(string text, Color? color = null)
		{
			// The text wraps at the parent's unzoomed width minus twice the indent. A 1000-wide
			// parent at zoom 1, with depth 2 and Margin_content 10, wraps at 1000 − 40 = 960.
			LongText ltext = LabelPresets.GetText(text, Engine, color ?? LabelPresets.Color_main, (int)(parent.Size.X / parent.Zoom) - MainData.Margin_content * outlines.Count * 2);
			ltext.horizontal_alignment = HorizontalAlignment.Center;

			ControlCollection collection = new ControlCollection(new ContentRectangle(0, 0, 0, ltext.GetSizeText.Y));
			collection.horizontal_alignment = HorizontalAlignment.Stretch;
			collection.Transfer(ltext);

			AddControl(collection);
		}
		/// <summary>
		/// Editable multi-line description. Typing is pushed to set, and its height follows its
		/// content, never dropping below one button height. Whenever the text changes, the block
		/// and its container are resized and the whole form is restacked through ResizeControls.
		/// </summary>
		public void AddDescription(Func<string> get, Action<string> set, Color? color = null)
		{
			TextBlock _text_block = TextBlockPresets.Get(get.Invoke(), Engine);
			_text_block.Color = color ?? LabelPresets.Color_main;
			_text_block.horizontal_alignment = HorizontalAlignment.Center;
			_text_block.vertical_alignment = VerticalAlignment.Center;
			_text_block.Margin_local = new FloatSpace(MainData.Size_button, MainData.Margin_content);
			_text_block.character_limit = int.MaxValue;
			_text_block.Font = MainData.Font_default.Get(Engine);

			int _width = (int)(parent.Size.X / parent.Zoom) - MainData.Margin_content * outlines.Count * 2;
			int _height = (int)Math.Max(MainData.Size_button, _text_block.Font.MeasureLimitedString(get.Invoke(), _width, not_trimmed: true).Y);

			_text_block.Size_local = new Vector2(_width, _height);
			_text_block.Text = get.Invoke();
			// Only typed edits reach set; OnTextChange, registered below, handles the resizing.
			_text_block.OnTypedTextChange += () => set.Invoke(_text_block.Text);
			_text_block.multi_line = _width;
			_text_block.CalculateSize();

			ControlCollection _collection = new ControlCollection(new ContentRectangle(0, 0, _width, _height));
			_collection.horizontal_alignment = HorizontalAlignment.Center;
			_collection.Transfer(_text_block);

			_text_block.OnTextChange += () =>
			{
				// The _height variable captured by this handler is overwritten on each change, so
				// the block and its container always share the latest measured height.
				_height = (int)Math.Max(MainData.Size_button, _text_block.Font.MeasureLimitedString(_text_block.Text, _width, not_trimmed: true).Y);
				_text_block.Size_local = new Vector2(_width, _height);
				_collection.Size_local = new Vector2(_width, _height);
				ResizeControls();
				_text_block.CalculateSize();
			};

			Label _placeholder = LabelPresets.GetBold("<!cicon_select> " + Localization.GetMods("description"), Engine, LabelPresets.Color_main * 0.5f);
			_placeholder.horizontal_alignment = HorizontalAlignment.Center;
			_collection.Transfer(_placeholder);

			// The placeholder hint is shown at half opacity only while the text is empty or only
			// whitespace, and is hidden once real text is present.
			_placeholder.OnUpdate += () => _placeholder.Opacity = _text_block.Text.Trim().Length > 0 ? 0 : 0.5f;

			AddControl(_collection);
		}

		/// <summary>
		/// Edits a three-part version with separate number boxes. The values are held in local
		/// copies that the boxes read and write, and each update of the grid writes them back
		/// through set.
		/// </summary>
		public void AddVersion(string name, Func<Version> get, Action<Version> set)
		{
			Grid grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 2, 1, SizeType.Weight);
			grid.horizontal_alignment = HorizontalAlignment.Stretch;
			grid.Margin_local = new FloatSpace(MainData.Margin_content * outlines.Count, 0);

			Label label = LabelPresets.GetDefault(name, Engine, LabelPresets.Color_main * 0.7f);
			label.horizontal_alignment = HorizontalAlignment.Right;
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			grid.Transfer(label, 0, 0, 1, 1);

			Grid number_grid = new Grid(new ContentRectangle(0, 0, 400, MainData.Size_button), 3, 1, SizeType.Weight);
			grid.Transfer(number_grid, 1, 0, 1, 1);

			Version version = get.Invoke();
			uint _int_major = version.Major;
			uint _int_minor = version.Minor;
			uint _int_patch = version.Patch;

			// Major accepts 0 to 15, minor 0 to 4095 and patch 0 to 65535; the boxes store their
			// values as unsigned copies.
			NumberBlock number_block_1 = TextBlockPresets.GetNumber(0, 15, () => (int)_int_major, (int _value) => _int_major = (uint)_value, Engine);
			number_block_1.horizontal_alignment = HorizontalAlignment.Stretch;
			number_block_1.vertical_alignment = VerticalAlignment.Stretch;
			number_block_1.Margin_local = default;
			number_grid.Transfer(number_block_1, 0, 0, 1, 1);

			NumberBlock number_block_2 = TextBlockPresets.GetNumber(0, 4095, () => (int)_int_minor, (int _value) => _int_minor = (uint)_value, Engine);
			number_block_2.horizontal_alignment = HorizontalAlignment.Stretch;
			number_block_2.vertical_alignment = VerticalAlignment.Stretch;
			number_block_2.Margin_local = default;
			number_grid.Transfer(number_block_2, 1, 0, 1, 1);

			NumberBlock number_block_3 = TextBlockPresets.GetNumber(0, 65535, () => (int)_int_patch, (int _value) => _int_patch = (uint)_value, Engine);
			number_block_3.horizontal_alignment = HorizontalAlignment.Stretch;
			number_block_3.vertical_alignment = VerticalAlignment.Stretch;
			number_block_3.Margin_local = default;
			number_grid.Transfer(number_block_3, 2, 0, 1, 1);

			// Runs on every update of the grid, rebuilding the version from the local copies and
			// calling set only when the result differs from what get returns. Once the editor
			// exists, its local copies take priority over any outside change to the stored
			// version.
			grid.OnUpdate += () =>
			{
				version = new(_int_major, _int_minor, _int_patch);
				if (version != get.Invoke()) set.Invoke(version);
			};

			AddControl(grid);
		}
		public void AddDecimalEdit(string name, Func<decimal> get, Action<decimal> set)
		{
			Grid grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 2, 1, SizeType.Weight);
			grid.horizontal_alignment = HorizontalAlignment.Stretch;
			grid.Margin_local = new FloatSpace(MainData.Margin_content * outlines.Count, 0);

			Label label = LabelPresets.GetDefault(name, Engine, LabelPresets.Color_main * 0.7f);
			label.horizontal_alignment = HorizontalAlignment.Right;
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			grid.Transfer(label, 0, 0, 1, 1);

			// The range spans the full decimal type, so the box sets no bound of its own on the
			// value.
			NumberBlock number_block = TextBlockPresets.GetNumber(decimal.MinValue, decimal.MaxValue, get, set, Engine, 3);
			number_block.horizontal_alignment = HorizontalAlignment.Left;
			number_block.vertical_alignment = VerticalAlignment.Stretch;
			number_block.Size_local = new Vector2(400, MainData.Size_button);
			number_block.Margin_local = default;
			grid.Transfer(number_block, 1, 0, 1, 1);

			AddControl(grid);
		}
		public void AddLongEdit(string name, Func<long> get, Action<long> set)
		{
			Grid grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 2, 1, SizeType.Weight);
			grid.horizontal_alignment = HorizontalAlignment.Stretch;
			grid.Margin_local = new FloatSpace(MainData.Margin_content * outlines.Count, 0);

			Label label = LabelPresets.GetDefault(name, Engine, LabelPresets.Color_main * 0.7f);
			label.horizontal_alignment = HorizontalAlignment.Right;
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			grid.Transfer(label, 0, 0, 1, 1);

			NumberBlock number_block = TextBlockPresets.GetNumber(long.MinValue, long.MaxValue, get, set, Engine);
			number_block.horizontal_alignment = HorizontalAlignment.Left;
			number_block.vertical_alignment = VerticalAlignment.Stretch;
			number_block.Size_local = new Vector2(400, MainData.Size_button);
			number_block.Margin_local = default;
			grid.Transfer(number_block, 1, 0, 1, 1);

			AddControl(grid);
		}
		/// <summary>
		/// Single-line text editor; only typed changes are pushed to set, and the box is not
		/// refreshed from get after it is created.
		/// </summary>
		public void AddStringEdit(string name, Func<string> get, Action<string> set)
		{
			Grid grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 2, 1, SizeType.Weight);
			grid.horizontal_alignment = HorizontalAlignment.Stretch;
			grid.Margin_local = new FloatSpace(MainData.Margin_content * outlines.Count, 0);

			Label label = LabelPresets.GetDefault(name, Engine, LabelPresets.Color_main * 0.7f);
			label.horizontal_alignment = HorizontalAlignment.Right;
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			grid.Transfer(label, 0, 0, 1, 1);

			TextBlock _text = TextBlockPresets.Get(get.Invoke(), Engine);
			_text.horizontal_alignment = HorizontalAlignment.Left;
			_text.vertical_alignment = VerticalAlignment.Stretch;
			_text.Size_local = new Vector2(400, MainData.Size_button);
			_text.Margin_local = default;
			grid.Transfer(_text, 1, 0, 1, 1);
			_text.OnTypedTextChange += () => set.Invoke(_text.Text);

			AddControl(grid);
		}
		/// <summary>
		/// Shows a browse button for any file type matching filter. set receives the chosen path
		/// and the engine, and is called only after the dialog returns a path that exists.
		/// </summary>
		public void AddPath(string name, string filter, Func<string> get, Action<string, GameEngine> set)
		{
			Grid grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 2, 1, SizeType.Weight);
			grid.horizontal_alignment = HorizontalAlignment.Stretch;
			grid.Margin_local = new FloatSpace(MainData.Margin_content * outlines.Count, 0);

			Label label = LabelPresets.GetDefault(name, Engine, LabelPresets.Color_main * 0.7f);
			label.horizontal_alignment = HorizontalAlignment.Right;
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			grid.Transfer(label, 0, 0, 1, 1);

			Button button = ButtonPresets.IconGreen(new(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_select, Engine).Control;
			button.vertical_alignment = VerticalAlignment.Center;
			grid.Transfer(button, 1, 0, 1, 1);

			button.OnButtonPress += () =>
			{
				string a = OpenSearch(filter);
				// OpenSearch returns an empty string on cancel, and File.Exists fails for it, so a
				// cancelled dialog leaves the value unchanged.
				if (a is null || !File.Exists(a)) return;
				set.Invoke(a, Engine);
			};

			AddControl(grid);
		}
		public void AddDropdown(string name, Func<DropdownSettings> settings)
		{
			Grid grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 2, 1, SizeType.Weight);
			grid.horizontal_alignment = HorizontalAlignment.Stretch;
			grid.Margin_local = new FloatSpace(MainData.Margin_content * outlines.Count, 0);

			Label label = LabelPresets.GetDefault(name, Engine, LabelPresets.Color_main * 0.7f);
			label.horizontal_alignment = HorizontalAlignment.Right;
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			grid.Transfer(label, 0, 0, 1, 1);

			Button button = ButtonPresets.DropdownA(new(0, 0, 400 - MainData.Margin_content, MainData.Size_button), settings, Engine);
			button.Margin_local = new FloatSpace(MainData.Margin_content, 0);
			grid.Transfer(button, 1, 0, 1, 1);

			AddControl(grid);
		}

		public void AddImagePreview(string path)
		{
			AddImagePreview(Header.TryGetImage(path, Engine));
		}
		/// <summary>
		/// Static preview of a sprite, zoomed to fit the parent's unzoomed width.
		/// </summary>
		public void AddImagePreview(ISpriteUI sprite)
		{
			Image icon = new(sprite);
			icon.horizontal_alignment = HorizontalAlignment.Center;
			icon.ZoomFitMaxWidth((int)(parent.Size.X / parent.Zoom));
			AddControl(icon);
		}
		/// <summary>
		/// Shows the image whose mod-relative path get returns, falling back to the close icon when
		/// TryGetImage returns null. The button below it opens a dropdown listing every jpg and png
		/// inside the mod folder, and picking one calls set and refreshes the preview.
		/// </summary>
		public void AddDescriptionImage(Func<string> get, Action<string> set)
		{
			ControlCollection collection = new(ContentRectangle.Zero);
			collection.horizontal_alignment = HorizontalAlignment.Stretch;

			Image _image = new(Header.TryGetImage(get.Invoke(), Engine) ?? MainData.Icon_close);
			_image.horizontal_alignment = HorizontalAlignment.Center;
			// The image is fitted within the parent's width and a height of 600, and the container
			// is then given the image's zoomed height.
			_image.ZoomFit(parent.Size.X, 600);
			collection.Transfer(_image);
			collection.Size_local = new(_image.Size_local.Y * _image.Zoom_local);

			Button _button = ButtonPresets.IconGreen(new(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_select, Engine).Control;
			_button.horizontal_alignment = HorizontalAlignment.Center;
			_button.vertical_alignment = VerticalAlignment.Bottom;
			_button.Margin_local = new(MainData.Margin_content);
			collection.Transfer(_button);
			// The image list is built when the button is pressed rather than in advance, so files
			// added after the form was built still appear.
			_button.OnButtonPress += () => ButtonPresets.OpenDropdown(_button, () => GetPossibleImages(set, _image), Engine);

			AddControl(collection);
		}

		/// <summary>
		/// Collects every image under the mod folder as dropdown items identified by their running
		/// index. A search field is enabled once there are ten or more of them.
		/// </summary>
		private DropdownSettings GetPossibleImages(Action<string> set, Image image)
		{
			GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
			PopulateItems(items, "");

			DropdownSettings settings = new("", items, (i) => OnImageSelect(i, set, image));

			if (items.Count >= 10)
			{
				settings.search = true;
			}
			return settings;
		}
		/// <summary>
		/// Depth-first walk starting at Header.Path + path. The matching files in a folder are
		/// listed before its subfolders, and each entry is named relative to the mod folder with
		/// the platform separator. For example, a root file icon.png and a file a.jpg in folder img
		/// give icon.png and img/a.jpg.
		/// </summary>
		private void PopulateItems(GrowArray<SimpleDropdownItem> items, string path)
		{
			var files = Directory.GetFiles(Header.Path + path);
			for (int i = 0; i < files.Length; i++)
			{
				// The extension check is case-sensitive, so files ending in .PNG or .JPG are not
				// listed.
				if (files[i].EndsWith(".jpg") || files[i].EndsWith(".png"))
				{
					items.Add(new SimpleDropdownItem(items.Count, path + Path.GetFileName(files[i])));
				}
			}
			var folders = Directory.GetDirectories(Header.Path + path);
			for (int j = 0; j < folders.Length; j++)
			{
				PopulateItems(items, path + Path.GetFileName(folders[j]) + Path.DirectorySeparatorChar);
			}
		}
		/// <summary>
		/// Stores the chosen relative path, then reloads the preview, falling back to the close
		/// icon when loading fails.
		/// </summary>
		private void OnImageSelect(SimpleDropdownItem item, Action<string> set, Image image)
		{
			set.Invoke(item.Text);
			image.Graphics = Header.TryGetImage(item.Text, Engine) ?? MainData.Icon_close;
			// The image's size is reset to the sprite's pixel size and its zoom to 1 before
			// refitting, so that ZoomFit starts from the natural size and not from the previous
			// image's fitted size.
			image.Size_local = new(image.Graphics.Width, image.Graphics.Height);
			image.Zoom_local = 1;
			image.ZoomFit(parent.Size.X, 600);
			// The container's height is set to the new zoomed height, and ResizeControls then
			// shifts every row below it.
			image.Parent.Size_local = new(image.Size_local.Y * image.Zoom_local);
			ResizeControls();
		}

		/// <summary>
		/// An 800-wide card of the given height with the image on the left and the caption on the
		/// right, over a dark panel spanning both columns. The image is read again from get on
		/// every update, so changes made elsewhere appear here.
		/// </summary>
		public void AddImage(Func<GameEngine, ISpriteUI> get, Action<string, GameEngine> set, string name, string preferred = null, int height = 400)
		{
			Grid grid = new Grid(new ContentRectangle(0, 0, 800, height), 2, 1, SizeType.Weight);
			grid.horizontal_alignment = HorizontalAlignment.Center;
			grid.Margin_local = new FloatSpace(MainData.Margin_content * outlines.Count, 0);

			Panel panel = new Panel(ContentRectangle.Stretched, MainData.Panel_button_black);
			panel.use_multi_texture = true;
			grid.Transfer(panel, 0, 0, 2, 1);

			Image _icon = new Image(get.Invoke(Engine));
			_icon.horizontal_alignment = HorizontalAlignment.Center;
			_icon.vertical_alignment = VerticalAlignment.Center;
			_icon.ZoomFit(height);
			grid.Transfer(_icon, 0, 0, 1, 1);
			grid.OnUpdate += () => _icon.Graphics = get.Invoke(Engine);

			Label label = LabelPresets.GetDefault(name, Engine, LabelPresets.Color_stats);
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			grid.Transfer(label, 1, 0, 1, 1);

			// When preferred is given, it is shown on a second caption line under the name.
			if (preferred is not null) label.Text = name + "\n" + preferred;

			Button _button = ButtonPresets.IconGreen(new(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_select, Engine).Control;
			_button.horizontal_alignment = HorizontalAlignment.Center;
			_button.vertical_alignment = VerticalAlignment.Bottom;
			_button.Margin_local = new FloatSpace(MainData.Margin_content);
			grid.Transfer(_button, 0, 0, 2, 1);
			_button.OnMouseStillTime += () => TooltipPreset.Get(Localization.GetMods("change_image"), Engine, false, null).AddToControlAbove(_button);
			// Picks a file from disk through the static image dialog and accepts it only if it
			// exists and ends in .jpg or .png. After set stores it, the icon is re-read, reset to
			// its pixel size and refitted to the card height.
			_button.OnButtonPress += () =>
			{
				string path = OpenImageSearch(Engine);
				if (path is null || !File.Exists(path)) return;
				if (path.EndsWith(".jpg") || path.EndsWith(".png"))
				{
					set.Invoke(path, Engine);
					_icon.Graphics = get.Invoke(Engine);
					_icon.Size_local = new Vector2(_icon.Graphics.Width, _icon.Graphics.Height);
					_icon.ZoomFit(height);
				}
			};

			AddControl(grid);
		}

		/// <summary>
		/// Full-width separator image, inset by one margin horizontally and two vertically and
		/// tinted white by default.
		/// </summary>
		public void AddSeparator(Color? color = null)
		{
			Image image = new Image(MainData.Panel_load_separator);
			image.horizontal_alignment = HorizontalAlignment.Stretch;
			image.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content * 2);
			image.Color = color ?? Color.White;
			AddControl(image);
		}
		public void AddSpace()
		{
			ControlContainer container = new ControlContainer(new ContentRectangle(0, 0, 0, MainData.Margin_content));
			AddControl(container);
		}

		/// <summary>
		/// Creates the stretched main Collection that every row is added to. The constructor calls
		/// this after UpdateParent, so Collection is still null during that first call.
		/// </summary>
		private void GetMainControl()
		{
			Collection = new ControlCollection(ContentRectangle.Stretched);
			parent.Transfer(Collection);
		}

		public string OpenImageSearch()
		{
			return OpenImageSearch(Engine);
		}
		/// <summary>
		/// Shows a modal Windows Forms picker limited to jpg and png files, returning the chosen
		/// path or an empty string on cancel. Exclusive fullscreen is first switched to borderless
		/// fullscreen, and the borderless setting remains on afterwards.
		/// </summary>
		public static string OpenImageSearch(GameEngine engine)
		{
			if (Main.Settings.fullscreen && !Main.Settings.borderless)
			{
				Main.Settings.borderless = true;
				engine.Window_control.SetWindowed(null);
				engine.Window_control.SetFullScreen(Main.Settings.GetResolution(engine), Main.Settings.borderless);
			}

			string path = "";
			using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
			{
				// Filter strings use the form description|pattern; here the description and the
				// pattern are the same extension list.
				dialog.Filter = "*.jpg;*.png|*.jpg;*.png";
				dialog.FilterIndex = 1;
				dialog.RestoreDirectory = true;
				dialog.CheckFileExists = true;
				dialog.CheckPathExists = true;

				if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					path = dialog.FileName;
				}
			}
			return path;
		}
		/// <summary>
		/// Same as OpenImageSearch but with a filter chosen by the caller, and using this
		/// instance's Engine for the window switch.
		/// </summary>
		private string OpenSearch(string filter)
		{
			if (Main.Settings.fullscreen && !Main.Settings.borderless)
			{
				Main.Settings.borderless = true;
				Engine.Window_control.SetWindowed(null);
				Engine.Window_control.SetFullScreen(Main.Settings.GetResolution(Engine), Main.Settings.borderless);
			}

			string path = "";
			using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
			{
				dialog.Filter = filter;
				dialog.FilterIndex = 1;
				dialog.RestoreDirectory = true;
				dialog.CheckFileExists = true;
				dialog.CheckPathExists = true;

				if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					path = dialog.FileName;
				}
			}
			return path;
		}

		/// <summary>
		/// A frame control together with a row index. The index starts as the row before the frame
		/// and is replaced by the index of the frame's last content row when EndOutline closes it.
		/// </summary>
		private class Outline
		{
			public IControl Control { get; private set; }
			public int End { get; private set; }

			public Outline(IControl control, int start)
			{
				this.Control = control;
				this.End = start;
			}

			public void SetEnd(int end)
			{
				this.End = end;
			}
		}
	}
}
