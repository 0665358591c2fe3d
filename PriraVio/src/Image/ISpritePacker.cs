/*
 * Declares a packer that computes sprite positions, builds a texture with worker threads and saves
 * it to a path.
 */
using Point = SixLabors.ImageSharp.Point;

namespace PriraVio.Image
{

    public interface ISpritePacker
    {
        Point[] Positions { get; }
        void Generate();
        void GenerateTexture(Threading.ThreadWorkers workers);
        void Save(string path, Threading.ThreadWorkers workers);
    }
}
