using Microsoft.Xna.Framework.Audio;
using JALVOTRO.Engine;
using System;

namespace JALVOTRO.Utility
{
    /// <summary>
    /// One sound instance whose volume fades towards volume_target. It counts as playing while its
    /// faded volume is above zero; UpdateState then starts or stops the instance to match.
    /// </summary>
    public class AmbienceSoundItem
    {
        private const float Silent = 0.001f;
        private float last_pitch;

        public GameSound Sound { get; private set; }
        public SoundEffectInstance Instance { get; private set; }
        public int Priority => Sound.Priority;
        public float volume;
        public float volume_target;
        public bool Playing => volume > Silent;

        public AmbienceSoundItem(GameSound sound, bool loop)
        {
            Sound = sound;
            Instance = sound.Get().CreateInstance();
            Instance.IsLooped = loop;
        }

        /// <summary>
        /// Closes the given fraction of the gap to the target (all of it at 1 or more).
        /// </summary>
        public void UpdateVolume(float amount)
        {
            volume += (volume_target - volume) * Math.Min(amount, 1);
            if (volume < Silent)
                volume = 0;
        }

        /// <summary>
        /// Plays at the faded volume or stops when silent. The pitch is set only when it differs
        /// from the last one given here, so a pitch set directly on the Instance stays.
        /// </summary>
        public void UpdateState(float pitch)
        {
            if (pitch != last_pitch)
            {
                Instance.Pitch = pitch;
                last_pitch = pitch;
            }
            if (Playing)
            {
                Instance.Volume = Math.Clamp(volume, 0, 1);
                if (Instance.State != SoundState.Playing)
                    Instance.Play();
            }
            else if (Instance.State != SoundState.Stopped)
                Instance.Stop();
        }

        /// <summary>
        /// Silences the item at once; it fades in again from zero while its target stays above.
        /// </summary>
        public void Stop()
        {
            volume = 0;
            Instance.Stop();
        }
    }
}
