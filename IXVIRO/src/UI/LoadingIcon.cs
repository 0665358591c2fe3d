/*
 * draws a loading icon through the loading shader instead of a texture, passing Panel_empty's
 * properties through for the sprite interface. GetControl puts a new instance in a 150 by 150
 * custom-drawn panel that fades in and out, and the panel's update advances that instance's time.
 * GetFadedControl centres the icon on a fading half-transparent black overlay, optionally with a
 * label that polls a callback.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.Utility;

namespace IXVIRO.UI;

/// <summary>
/// animated loading icon drawn with the loading shader
/// </summary>
public class LoadingIcon : ISpriteUI, INamedData {

	/// <summary>
	/// shader phase; it grows by three times the frame time and wraps to 0 once past 6.28.
	/// </summary>
	private float time;

	#region ISpriteUI property

	public string Name => MainData.Panel_empty.Name;
	public TextureData Atlas => ((ISpriteUI)MainData.Panel_empty).Atlas;
	public int Width => MainData.Panel_empty.Width;
	public int Height => MainData.Panel_empty.Height;
	public VectorRectangle UV => MainData.Panel_empty.UV;
	public IGameTexture Texture => MainData.Panel_empty.Texture;

	#endregion

	/// <summary>
	/// instances come only from GetControl.
	/// </summary>
	private LoadingIcon() { }

	public static IControl GetFadedControl(Func<string> progress) {
		Panel _main = new(ContentRectangle.Stretched, MainData.Panel_empty) {
			Color = Color.Black * 0.5f,
			Opacity = 0
		};

		ControlCollection _coll = new(ContentRectangle.Stretched);
		_main.TransferContent(_coll);
		_main.SetAnimation(AnimationPresets.Opacity(1, 0.5f));
		_main.SetCloseAnimation(AnimationPresets.Opacity(0, 0.5f));

		IControl _icon = GetControl();
		_icon.horizontal_alignment = HorizontalAlignment.Center;
		_icon.vertical_alignment = VerticalAlignment.Center;
		_coll.Transfer(_icon);
		if (progress != null) {
			// progress is called once here for the starting text and size; GameEngine.Last is used
			// because no engine is passed in.
			Label _l = LabelPresets.GetBold(progress(), GameEngine.Last);
			_l.horizontal_alignment = HorizontalAlignment.Center;
			_l.vertical_alignment = VerticalAlignment.Center;
			// places the label below the icon: half the icon height, plus half the label height,
			// plus a button-size gap.
			_l.Location_local = new(0, _icon.Size_local.Y / 2 + _l.GetSizeText.Y / 2 + MainData.Size_button);
			_coll.Transfer(_l);
			// the text re-polls progress on every update.
			_l.OnUpdate += () => _l.Text = progress();
		}
		return _main;
	}

	public static IControl GetControl() {
		LoadingIcon _graphics = new();
		Panel _icon = new(new ContentRectangle(0, 0, 150, 150, 1), _graphics) {
			Effect = MainData.Shader_loading.Effect,
			Custom_draw = true,
			Color = LabelPresets.Color_main,
			Opacity = 0
		};
		_icon.SetAnimation(AnimationPresets.Opacity(1, 0.75f, Keyframe.EaseInOutCubic));
		_icon.SetCloseAnimation(AnimationPresets.Opacity(0, 0.25f, Keyframe.EaseInOutCubic));
		_icon.OnUpdate += () => {
			// time only advances while the panel is attached to a UI handler, since that handler
			// supplies the frame time.
			if (_icon.Ui != null)
				_graphics.Update(_icon.Ui);
		};
		return _icon;
	}

	private void Update(UIHandler ui) {
		// with a frame time of 0.016 this adds 0.048 per call and wraps after about 131 calls.
		time += ui.Frame_time * 3;
		if (time > 6.28f) {
			time = 0;
		}
	}

	/// <summary>
	/// no content to load.
	/// </summary>
	public void EndLoad(GameEngineData data) { }

	public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1) {
		Effect _eff = MainData.Shader_loading.Effect;
		_eff.Parameters["TextureWorld"]?.SetValue(MainData.Texture_loading_a.GetDrawTexture(GameEngine.Last).Texture);
		_eff.Parameters["TexturePlane"]?.SetValue(MainData.Texture_loading_b.GetDrawTexture(GameEngine.Last).Texture);
		// the time is passed reversed, as 6.28 minus the phase.
		_eff.Parameters["time"]?.SetValue(6.28f - time);
		// the layer's transform is copied so the quad lands where the layer itself would draw.
		_eff.Parameters["MatrixTransform"]?.SetValue(layer.Effect.Parameters["MatrixTransform"].GetValueMatrix());
		_eff.Parameters["gradient_offset"]?.SetValue(-1.5f);
		_eff.Parameters["gradient_strength"]?.SetValue(-0.4f);
		_eff.CurrentTechnique.Passes[0].ApplyNew();

		// four corners with UVs from 0 to 1, so the shader covers the whole destination.
		VertexPositionColorTexture[] _colors = [
		new(new Vector3(destination.x1, destination.y1, 0), color, new Vector2(0, 0)),
		new(new Vector3(destination.x2, destination.y1, 0), color, new Vector2(1, 0)),
		new(new Vector3(destination.x1, destination.y2, 0), color, new Vector2(0, 1)),
		new(new Vector3(destination.x2, destination.y2, 0), color, new Vector2(1, 1))];
		layer.Add(MainData.Panel_empty.Texture.GetDrawTexture(GameEngine.Last), _colors);
		// draws this quad at once, then clears the layer so nothing stays queued under the custom
		// effect.
		layer.DrawOnlyShape();
		layer.Clear();
	}

	/// <summary>
	/// the other draw paths draw nothing.
	/// </summary>
	public void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1) { }

	public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1) { }
}
