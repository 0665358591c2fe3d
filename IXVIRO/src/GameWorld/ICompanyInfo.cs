/*
 * Company identity: name, main and secondary colours, logo number, and country lookup.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;

namespace IXVIRO.GameWorld;

public interface ICompanyInfo
{
    string Name { get; }
    Color Color_main { get; }
    Color Color_secondary { get; }

    int Logo { get; }

    Country GetCountry(GameScene scene);
}
