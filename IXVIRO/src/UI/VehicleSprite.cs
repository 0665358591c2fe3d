/*
 * Draws a vehicle icon as one quad through the vehicle shader, tinted with a company's main and
 * secondary colors when company info is present. The icon properties all read from the main
 * graphics sprite, which SetGraphics can replace after construction. Each Draw call builds four
 * vertices, adds them to a private batch layer and flushes that layer at once.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using PriraVio.Utility;

namespace IXVIRO.UI;

public class VehicleSprite : ISpriteUI, INamedData {
  public VehicleGraphicsSprite Graphics { get; private set; }
  public ICompanyInfo Info { get; private set; }
  /// <summary>
  /// Private batch layer bound to the vehicle shader; each vertex carries two colors and two
  /// texture coordinates, one for the main image and one for the mask.
  /// </summary>
  private DrawBatchLayer<VertexPosition2Color2Texture, DrawTexture> layer;
  //icon info------------------------------------------
  public string Name { get => Graphics.Main.Name; }
  public TextureData Atlas { get => Graphics.Main.Texture.Get(GameEngine.Last); }
  public int Width { get => Graphics.Main.Width; }
  public int Height { get => Graphics.Main.Height; }
  public VectorRectangle UV { get => Graphics.Main.UV; }
  public IGameTexture Texture { get => Graphics.Main.Texture; }
  //---------------------------------------------------

  public VehicleSprite(VehicleGraphicsSprite graphics, ICompanyInfo info = null) {
    Graphics = graphics;
    // With no company info, Draw uses the caller's tint for both colors.
    Info = info;
    layer = new DrawBatchLayer<VertexPosition2Color2Texture, DrawTexture>();
    layer.effect = MainData.Shader_vehicles.Effect;
  }

  public void SetGraphics(VehicleGraphicsSprite graphics) => Graphics = graphics;

  public void EndLoad(GameEngineData data) { }

  public void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1.0f) {
  }

  public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1.0f) {
    Graphics.MarkUsage();

    // Copies the overlay shader's current transform into the vehicle shader so this quad is placed
    // with the same transform.
    var matrix = MainData.Shader_overlay.Effect.Parameters["MatrixTransform"].GetValueMatrix();
    this.layer.effect.Parameters["MatrixTransform"].SetValue(matrix);
    Color color_main = color;
    Color color_secondary = color;
    // Company colors replace the tint but keep its opacity: with color.A of 128, both company
    // colors are scaled by about 0.502.
    if (Info != null) {
      color_main = Info.Color_main * (color.A / 255f);
      color_secondary = Info.Color_secondary * (color.A / 255f);
    }
    // Corners run (x1,y1), (x2,y1), (x1,y2), (x2,y2), each pairing a destination point with the
    // matching corner of the main UV and of the mask UV.
    VertexPosition2Color2Texture[] vertices = [
      new(
        new Vector3(destination.x1, destination.y1, 0f),
        color_main,
        color_secondary,
        new Vector2(Graphics.Main.UV.x1, Graphics.Main.UV.y1),
        new Vector2(Graphics.Mask.UV.x1, Graphics.Mask.UV.y1)
      ),
      new(
        new Vector3(destination.x2, destination.y1, 0f),
        color_main,
        color_secondary,
        new Vector2(Graphics.Main.UV.x2, Graphics.Main.UV.y1),
        new Vector2(Graphics.Mask.UV.x2, Graphics.Mask.UV.y1)
      ),
      new(
        new Vector3(destination.x1, destination.y2, 0f),
        color_main,
        color_secondary,
        new Vector2(Graphics.Main.UV.x1, Graphics.Main.UV.y2),
        new Vector2(Graphics.Mask.UV.x1, Graphics.Mask.UV.y2)
      ),
      new(
        new Vector3(destination.x2, destination.y2, 0f),
        color_main,
        color_secondary,
        new Vector2(Graphics.Main.UV.x2, Graphics.Main.UV.y2),
        new Vector2(Graphics.Mask.UV.x2, Graphics.Mask.UV.y2)
      )
    ];
    // Uses the sprite's own layer instead of the one passed in, drawing and then clearing it so no
    // vertices carry into the next call.
    this.layer.Add(Graphics.Main.Texture.GetDrawTexture(GameEngine.Last), vertices);
    this.layer.Draw();
    this.layer.Clear();
  }

  public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1.0f) {
  }
}
