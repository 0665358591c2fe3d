/*
 * Base for sprite packers. A subclass's Generate fills Positions, width and height.
 * GenerateTexture then draws every source texture into one new Texture of that size through the
 * worker task queue, and Save writes that texture, building it first if needed.
 */
using PriraVio.Threading;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PriraVio.Image;

public abstract class SpritePacker : ISpritePacker
{
    public Point[] Positions { get; protected set; }

    protected readonly Texture[] textures;

    protected int width, height;
    protected Texture texture = null!;

    public SpritePacker(Texture[] textures)
    {
        this.textures = textures;
        Positions = new Point[textures.Length];
    }

    public abstract void Generate();

    public virtual void GenerateTexture(ThreadWorkers workers)
    {
        // An existing texture is reused, so Generate must clear it for new positions to be drawn.
        if (texture is not null)
            return;

        texture = new Texture(width, height);
        for(int i = 0; i < textures.Length; i++)
        {
            // Copies the loop index so each queued draw keeps its own texture index.
            int _i = i;
            workers.tasks.Add(() => 
                texture.Draw(textures[_i], Positions[_i])
            , true);
        }

        workers.tasks.Flush(true);
    }

    public virtual void Save(string path, ThreadWorkers workers)
    {
        if (texture is null)
            GenerateTexture(workers);

        texture.Save(path);
    }
}
