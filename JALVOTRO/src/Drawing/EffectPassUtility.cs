/*
 * Remembers the last pass applied through ApplyNew in a static field, letting ApplyIfNew skip that
 * same pass; ApplyNew always applies.
 */
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.Drawing
{
    public static class EffectPassUtility
    {
        public static EffectPass last_effect;

        public static void ApplyIfNew(this EffectPass effect)
        {
            if(last_effect == effect) 
            {
                return;
            }
            effect.ApplyNew();
        }

        public static void ApplyNew(this EffectPass effect)
        {
            last_effect = effect;
            effect.Apply();
        }


    }
}
