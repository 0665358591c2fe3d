/*
 * Labels a country on the world map. The country is first found through an index byte read from
 * the stream, and its untranslated name is kept so FindCountry can look it up again by name in a
 * scene's country list. Localize then sets the displayed text and bounds from whatever country is
 * current.
 */
using IXVIRO.Data;
using JALVOTRO.Utility;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;
using Microsoft.Xna.Framework;
using System;

namespace IXVIRO.GameWorld
{
    public class WorldCountryName : WorldName
    {
        private string original;
        private Country country;
        /// <summary>
        /// Reads the id through country, so Has_country must be true first.
        /// </summary>
        public byte Country { get { return this.country.Id; } }
        public bool Has_country => this.country != null;

        public WorldCountryName(ReadingStream stream, Version version, GameScene scene) : base(stream, version, scene)
        {
            // Reads one byte as the index into scene.Countries, then keeps that country's
            // untranslated name for later lookups by name.
            this.country = scene.Countries[(byte)stream];
            this.original = this.country.Name.Original;
            this.Localize(scene);
        }

        /// <summary>
        /// Linear search by untranslated name; the first match wins, and no match leaves the
        /// country null so Localize shows empty text.
        /// </summary>
        public void FindCountry(GameScene scene)
        {
            for (int a = 0; a < scene.Countries.Length; a++)
            {
                if (scene.Countries[a].Name.Original == this.original)
                {
                    this.country = scene.Countries[a];
                    return;
                }
            }

            this.country = null;
        }

        public override void Localize(GameScene scene)
        {
            if(this.country != null)
                this.Localized = this.country.Name.GetTranslation(Localization.Language);
            else this.Localized = "";
            this.FindBounds(scene.Engine);
        }
        public Color GetCountryColor(GameScene scene)
        {
            // Any Dominated other than ushort.MaxValue indexes Session.Companies; multiplying by
            // 0.25 scales all four channels, alpha included.
            if (country.Dominated != ushort.MaxValue)
            {
                return scene.Session.Companies[country.Dominated].Color_main * 0.25f;
            }
            else return WorldCountryName.GetCountryColor();
        }
        public static Color GetCountryColor()
        {
            return Color.White * 0.25f;
        }
    }
}
