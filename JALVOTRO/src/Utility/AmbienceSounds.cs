/*
 * Mixes a growing set of looping ambient sounds whose target volumes are set each frame, either
 * directly or by name from other threads. SetSoundThreadVolume adds up volume requests per name
 * into a buffer guarded by lock(this). Update takes the same lock to look up the named sounds in
 * the engine data, add new ones as items, turn the summed requests into volume targets and reset
 * them to zero. It then steps each item's volume, stops playing items beyond sound_limit in sorted
 * priority order, and updates their state. Initialize must run first: before it, Update and
 * Dispose return at once, and SetSoundThreadVolume has no buffer.
 */
using JALVOTRO.Engine;
using PriraVio.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALVOTRO.Utility
{
    public class AmbienceSounds : IDisposable
    {
        /// <summary>
        /// Per-unit-of-time volume step that Update scales by the elapsed time and the pitch boost.
        /// </summary>
        public static float Fade_speed = 1f / 30;

        /// <summary>
        /// A volume request for a sound known only by its load name; the sound is looked up once
        /// the engine data can supply it.
        /// </summary>
        private struct SoundItem
        {
            public string Name { get; private set; }
            /// <summary>
            /// Stays null until GetSound finds the name, so UpdateSoundThreads looks it up again on
            /// each Update until it resolves.
            /// </summary>
            public GameSound Sound { get; private set; } = null;
            public float volume;

            public SoundItem(string name, float volume)
            {
                Name = name;
                this.volume = volume;
            }

            public GameSound GetSound(GameEngineData data)
            {
                Sound = data.GetLoadData(Name) as GameSound;
                return Sound;
            }
        }

        /// <summary>
        /// Named requests shared between calling threads and Update; every access is inside
        /// lock(this).
        /// </summary>
        private PriraVio.Utility.GrowArray<SoundItem> thread_items;
        private AmbienceSoundItem[] items;
        /// <summary>
        /// Indices into items in the order set by the Priority comparison; UpdateSoundLimit stops
        /// sounds by walking this order from the front.
        /// </summary>
        private int[] priorities_sorted;
        /// <summary>
        /// Applied only by SetVolume(GameSound, float); it starts at 0, so targets set that way
        /// stay 0 until a caller sets it.
        /// </summary>
        public float factor;
        public int sound_limit = 10;
        public float pitch = 0;

        public AmbienceSoundItem this[int i] 
        { 
            get 
            {
                return items[i];
            }
        }

        public int Count
        {
            get 
            { 
                return items.Length;
            }
        }

        /// <summary>
        /// Creates one item per sound, starts the index order as 0..n-1 and sorts it by Priority.
        /// </summary>
        public void Initialize(params GameSound[] sounds)
        {
            AmbienceSoundItem[] new_items = new AmbienceSoundItem[sounds.Length];
            for (int i = 0; i < sounds.Length; i++)
                new_items[i] = new AmbienceSoundItem(sounds[i], true);

            items = new_items;

            priorities_sorted = new int[sounds.Length];
            for (int i = 0; i < priorities_sorted.Length; i++)
                priorities_sorted[i] = i;

            thread_items = new PriraVio.Utility.GrowArray<SoundItem>(8);

            PriraVio.Utility.InsertionSort.Sort(priorities_sorted, 0, priorities_sorted.Length, (a, b) => items[a].Priority < items[b].Priority);
        }

        /// <summary>
        /// Returns while items is null, that is before Initialize or after Dispose.
        /// </summary>
        public void Update(float time, GameEngineData data)
        {
            if (items == null)
                return;

            lock (this) { 
                UpdateSoundThreads(data);
            }

            for (int i = 0; i < items.Length; i++)
            {
                // The boost is pitch * 5 + 1 with a floor of 1. For example, pitch 0 gives a step
                // of time / 30, pitch 0.2 doubles it, and a negative pitch still gives the plain
                // step.
                items[i].UpdateVolume(time * Fade_speed * Math.Max(pitch * 5 + 1, 1));
            }

            // The limit is applied after the volume step and before UpdateState, so a sound
            // stopped here is already stopped when its state is updated.
            UpdateSoundLimit();

            for (int i = 0; i < items.Length; i++)
            {
                items[i].UpdateState(pitch);
            }
        }

        /// <summary>
        /// The indices are sorted again only if a new sound was added. Every sound with a request
        /// then gets its summed volume as a target, and the sums are cleared. A name that is not
        /// requested again next frame therefore gets a target of 0.
        /// </summary>
        private void UpdateSoundThreads(GameEngineData data)
        {
            bool changed = false;
            for (int i = 0; i < thread_items.Count; i++)
                if (thread_items[i].Sound == null)
                    changed |= GetNewItem(thread_items.Items[i].GetSound(data));

            if (changed)
                PriraVio.Utility.InsertionSort.Sort(priorities_sorted, 0, priorities_sorted.Length, (a, b) => items[a].Priority < items[b].Priority);

            for (int i = 0; i < thread_items.Count; i++)
                SetVolume(thread_items[i].Sound, thread_items.Items[i].volume);

            for (int i = 0; i < thread_items.Count; i++)
                thread_items.Items[i].volume = 0;
        }

        /// <summary>
        /// Returns true only when an item was appended, which tells the caller to sort again. A
        /// null sound or one that is already present leaves items unchanged.
        /// </summary>
        private bool GetNewItem(GameSound sound)
        {
            if (sound == null)
                return false;

            for (int i = 0; i < items.Length; i++)
                if (items[i].Sound == sound)
                    return false;

            // Builds a new array one longer than the old one instead of changing items in place;
            // the new array is assigned only after priorities_sorted has grown to match.
            AmbienceSoundItem[] new_items = new AmbienceSoundItem[items.Length + 1];
            items.CopyTo(new_items, 0);
            new_items[items.Length] = new AmbienceSoundItem(sound, true);

            // priorities_sorted grows with items, so the index for a new item enters the next
            // sort.
            Array.Resize(ref priorities_sorted, new_items.Length);
            priorities_sorted[items.Length] = items.Length;
            items = new_items;

            return true;
        }

        /// <summary>
        /// Requests for the same name in one frame add up. For example, 0.3 and 0.4 give 0.7, which
        /// SetVolume later clamps to at most 1. A new name starts a new buffered entry.
        /// </summary>
        public void SetSoundThreadVolume(string name, float volume)
        {
            lock (this)
            {
                for (int i = 0; i < thread_items.Count; i++)
                {
                    if (thread_items[i].Name == name)
                    {
                        thread_items.Items[i].volume += volume;
                        return;
                    }
                }

                SoundItem item = new SoundItem(name, volume);
                thread_items.Add(item);
            }
        }

        /// <summary>
        /// Sounds not present in items are ignored.
        /// </summary>
        public void SetVolume(GameSound sound, float volume)
        {
            for (int i = 0; i < items.Length; i++)
                if (items[i].Sound == sound)
                {
                    // For example, a request of 1.5 clamps to 1; with sound.Volume 0.8 and factor
                    // 0.5 the target is 0.4.
                    items[i].volume_target = Math.Clamp(volume, 0, 1) * sound.Volume * factor;
                    return;
                }
        }

        /// <summary>
        /// Unlike the overload that takes a GameSound, this one and the next apply neither
        /// sound.Volume nor factor.
        /// </summary>
        public void SetVolume(int id, float volume)
        {
            items[id].volume_target = Math.Clamp(volume, 0, 1);
        }
        public void SetVolume(float volume)
        {
            for (int i = 0; i < items.Length; i++)
                items[i].volume_target = Math.Clamp(volume, 0, 1);
        }

        /// <summary>
        /// For example, with sound_limit 10 and 13 playing, it stops the first three playing
        /// entries in sorted order and returns.
        /// </summary>
        private void UpdateSoundLimit()
        {
            int playing = 0;
            for (int i = 0; i < items.Length; i++)
                if (items[i].Playing)
                    playing++;

            if (playing <= sound_limit)
                return;

            for (int i = 0; i < items.Length; i++)
            {
                int index = priorities_sorted[i];

                if (items[index].Playing)
                {
                    items[index].Stop();

                    if (--playing <= sound_limit)
                        return;
                }
            }
        }

        /// <summary>
        /// Clearing items makes later Update and Dispose calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (items == null)
                return;

            for (int i = 0; i < items.Length; i++)
            {
                items[i].Stop();
                items[i].Instance.Dispose();
            }

            items = null;
        }
    }
}
