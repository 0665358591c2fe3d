/*
 * Pairs a country code with the scene's Country object. The constructors and the static Get only
 * store the code; the instance Get later finds the country whose code matches exactly.
 */
using IXVIRO.GameWorld;
using PriraVio.DefReader;
using System;

namespace IXVIRO.Data.Entities
{
    public class CountryLink
    {
        public string ISO { get; private set; }
        public Country Item { get; private set; }

        public CountryLink(DefValueArray definition)
        {
            // Codes from a definition are upper-cased, so "de" becomes "DE", but the string
            // constructor keeps the code exactly as given.
            ISO = definition.GetString("country", "US").ToUpper();
        }
        public CountryLink(DefValueArray definition, string fallback)
        {
            ISO = definition.GetString("country", fallback).ToUpper();
        }
        public CountryLink(string iso)
        {
            ISO = iso;
        }

        public static CountryLink[] Get(string[] names)
        {
            CountryLink[] array = new CountryLink[names.Length];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = new CountryLink(names[i]);
            }
            return array;
        }

        public void Get(GameScene scene, bool error)
        {
            for (int i = 0; i < scene.Countries.Length; i++)
            {
                if (scene.Countries[i].ISO3166_1 == ISO)
                {
                    Item = scene.Countries[i];
                    return;
                }
            }
            // With error set to false, a missing code leaves Item unchanged instead of throwing.
            if (error)
            {
                throw new Exception("Country does not exists with a code \"" + ISO + "\".");
            }
        }
    }
}
