/*
 * Builds one pop-up panel for choosing the map view and setting map visibility sliders. A static
 * instance stands for the open panel: Open creates it only when none is showing, Toggle switches
 * between Open and Close, and Close starts the closing animation and drops the instance.
 * Construction lays out the grid, puts the view buttons in its bottom row and the sliders above
 * them, selects the map's current view, and then adds the grid to the scene's UI.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.UI;
using PriraVio.Utility;

namespace IXVIRO.UI;
public class ViewsUI {
  private static ViewsUI? main;
  private GameScene scene;
  private Grid main_grid;
  private GrowArray<Button> views;

  public static bool Opened => main != null && main.main_grid.Ui != null && !main.main_grid.Closing;
  private ViewsUI(GameScene scene) {
    main = this;
    this.scene = scene;
    views = new GrowArray<Button>(8);

    GetMainGrid();
    GetViews();
    GetSliders();
    SelectView(scene.Map.view);

    scene.UI.AddControl(main_grid);
  }
  public static void Toggle(GameScene scene) {
    if (Opened) {
      Close();
      return;
    }
    Open(scene);
  }
  public static void Open(GameScene scene) {
    if (Opened) {
      return;
    }
    _ = new ViewsUI(scene);
  }
  public static void Close() {
    if (!Opened) {
      return;
    }
    // Clearing main at once lets Open build a new panel while the old grid is still animating out.
    main!.main_grid.CloseWithAnimation(true);
    main = null;
  }

  private void GetMainGrid() {
    int columns = 7;
    int rows = 3;
    // The extra row holds the competitors slider, which GetSliders adds under the same condition.
    if (scene.Session.Companies.Count > 1) rows++;
    int w = CreateUI.Button_size * columns;
    int h = CreateUI.Button_size + MainData.Size_button * rows;

    float x = CreateUI.Button_size * 1.5f + (w / 2) + MainData.Margin_content;
    // Has one row more than the slider rows, and the last row is fixed at Button_size pixels for
    // the view buttons. With two companies, rows is 4 and the grid has 5 rows: sliders fill rows 0
    // to 3 and the buttons sit in row 4.
    main_grid = new Grid(
      new ContentRectangle(x, 0, CreateUI.Button_size * columns, h, 1),
      columns, rows + 1, SizeType.Weight);
    main_grid.horizontal_alignment = HorizontalAlignment.Center;
    main_grid.vertical_alignment = VerticalAlignment.Bottom;
    main_grid.SetRow(main_grid.Rows_count - 1, SizeType.Pixels, CreateUI.Button_size);

    // Starts invisible at zoom 0, so the opening animation grows and fades it in over 0.20; the
    // close animation reverses this.
    main_grid.Opacity = 0.0f;
    main_grid.Zoom_local = 0.0f;
    Animation animation = AnimationPresets.Opacity(1, 0.20f, Keyframe.EaseOut);
    animation.Add(AnimationPresets.Zoom(1, 0.20f, Keyframe.EaseOut));
    main_grid.SetAnimation(animation);

    animation = AnimationPresets.Opacity(0, 0.20f, Keyframe.EaseIn);
    animation.Add(AnimationPresets.Zoom(0.0f, 0.20f, Keyframe.EaseIn));
    main_grid.SetCloseAnimation(animation);
  }
  private void GetViews() {
    // The counter is passed as the column, so the three buttons land in columns 1, 2 and 3 of the
    // bottom row.
    int row = 1;
    AddButton(
      MainData.Icon_views,
      row++,
      GetDefaultTooltip);
    AddButton(
      MainData.Icon_view_company,
      row++,
      GetCompanyTooltip);
    AddButton(
      MainData.Icon_view_profit,
      row++,
      GetProfitTooltip);
  }
  private void AddButton(ISpriteUI icon, int column, System.Action<IControl> tooltip) {
    Button _button = ButtonPresets
      .Icon(new ContentRectangle(0, 0, 75, 75, 1), icon, scene.Engine,
      MainData.Panel_round_button_small, MainData.Panel_round_button_small_hover,
      MainData.Sound_button_01_press, MainData.Sound_button_01_hover)
    .Control;
    _button.horizontal_alignment = HorizontalAlignment.Center;
    _button.vertical_alignment = VerticalAlignment.Center;
    main_grid.Transfer(_button, column, main_grid.Rows_count - 1);

    // Ids follow creation order (0, 1, 2) and are compared with scene.Map.view, so the order of
    // calls in GetViews decides which view each button selects.
    int _id = views.Count;
    views.Add(_button);
    _button.OnMouseStillTime += () => tooltip(_button);
    _button.OnButtonPress += () => SelectView(_id);
    // Checked on every update, so the current view's button stays disabled even when the view is
    // changed elsewhere.
    _button.OnUpdate += () => _button.Enabled = !(_id == scene.Map.view);
  }

  /// <summary>
  /// The tooltip is the view's hotkey followed by its localized name, shown above the hovered
  /// button. The next two tooltips differ only in key and name.
  /// </summary>
  private void GetDefaultTooltip(IControl parent) {
    TooltipPreset.Get(Hotkeys.GetHotkey(GameKeys.View_normal) + " " +
      Localization.GetInfrastructure("view_normal"),
      scene.Engine, false, MainData.Icon_new_rails, 1)
      .AddToControlAbove(parent);
  }
  private void GetCompanyTooltip(IControl parent) {
    TooltipPreset.Get(Hotkeys.GetHotkey(GameKeys.View_company) + " " +
      Localization.GetInfrastructure("view_company"),
      scene.Engine, false, MainData.Icon_new_rails, 1)
      .AddToControlAbove(parent);
  }
  private void GetProfitTooltip(IControl parent) {
    TooltipPreset.Get(Hotkeys.GetHotkey(GameKeys.View_profit) + " " +
      Localization.GetInfrastructure("view_profit"),
      scene.Engine, false, MainData.Icon_new_rails, 1)
      .AddToControlAbove(parent);
  }
  private void SelectView(int id) {
    scene.Map.view = id;
  }

  private void GetSliders() {
    Image background = new (ContentRectangle.Stretched, MainData.Panel_settings_shadow);
    background.Zoom_local = 0.2f;
    // Passes 5 and Rows_count - 1 as extents from cell 0,0, which leaves out the bottom button
    // row.
    main_grid.Transfer(background, 0, 0, 5, main_grid.Rows_count - 1);
    int rows = 0;
    AddSlider(Localization.GetInfrastructure("world_text"), 0.0f, rows++,
      () => scene.Map.world_text,
      v => {
        scene.Map.world_text = v;
        UIHistory.Add(nameof(scene.Map.world_text), v);
      });
    AddSlider(Localization.GetInfrastructure("borders"), 0.0f, rows++,
      () => scene.Map.borders,
      v => {
        scene.Map.borders = v;
        UIHistory.Add(nameof(scene.Map.borders), v);
      });
    AddSlider(Localization.GetInfrastructure("vehicles"), 0.0f, rows++,
      () => scene.Map.vehicles,
      v => {
        scene.Map.vehicles = v;
        // Records under a fixed key, whereas the other sliders use the field name.
        UIHistory.Add("visibility_vehicles", v);
      });

    if (scene.Session.Companies.Count > 1) {
      // A minimum of 0.5 keeps this value from going below half.
      AddSlider(Localization.GetInfrastructure("competitors"), 0.5f, rows++,
        () => scene.Map.competitors,
        v => {
          scene.Map.competitors = v;
          UIHistory.Add(nameof(scene.Map.competitors), v);
        });
    }
  }
  /// <summary>
  /// Places the label in column 0 and the slider in column 2 with an extent of 2. The slider reads
  /// through get, writes through set and ranges from min to 1.
  /// </summary>
  private void AddSlider(string name, float min, int row, System.Func<float> get, System.Action<float> set) {
    Label label = LabelPresets.GetBold(name, scene.Engine);
    label.Margin_local = new FloatSpace(MainData.Margin_content);
    label.Opacity = 0.75f;
    main_grid.Transfer(label, 0, row);
    IControl slider = SliderPresets.GetHorizontal(min, 1, get, set, scene.Engine);
    slider.Margin_local = new FloatSpace(MainData.Margin_content);
    main_grid.Transfer(slider, 2, row, 2);
  }

}
