/*
 * Remembers the pixel size of image files by path, along with each file's modification time, so a
 * size can be reused without opening the image. Entries live both in a list, which is used for
 * writing them out, and in a hash set, which is used for lookup, and the two are changed together.
 * The cache is read from cache.dat in the engine data folder when it is built. Save writes it back
 * in the same layout: a count, then the path, size and file time of each entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace JALVOTRO.Engine
{
    public class LoadCache
    {
        readonly GrowArray<ImageSize> images;
        readonly HashSet<ImageSize> images_hash;

        public LoadCache(GameEngineData data)
        {
            images = new GrowArray<ImageSize>(8);
            // default(ImageSize) serves as the comparer, so entries are matched by path alone.
            images_hash = new HashSet<ImageSize>(default(ImageSize));

            Load(data);
        }


        public Point GetSize(string path, DateTime date)
        {
            // The probe needs only the path, because the comparer ignores size and date.
            ImageSize search = new ImageSize(path, Point.Zero, date);
            if (images_hash.TryGetValue(search, out ImageSize size))
            {
                // A date mismatch means the file has changed. The stale entry is then dropped from
                // both collections, and the caller gets Point.Zero, as on a miss.
                if (size.Date == date)
                    return size.Size;

                //Found but file has been modified
                images_hash.Remove(search);
                for (int i = 0; i < images.Count; i++)
                    if (images[i].Path == path)
                    {
                        images.RemoveAt(i);
                        break;
                    }
            }

            return Point.Zero;
        }
        public void SaveSize(string path, Point size, DateTime date)
        {
            lock (images)
            {
                images.Add(new ImageSize(path, size, date));
                // The set receives the entry just added to the list, which keeps the two in step.
                images_hash.Add(images.Last);
            }
        }


        void Load(GameEngineData data)
        {
            string path = data.Engine.Data_path + "cache.dat";
            if (!File.Exists(path)) return;

            ReadingStream stream = new ReadingStream(path);
            SetData(stream);
        }
        public void Save(GameEngineData data)
        {
            // Any exception while building or writing the file is swallowed, so a failed save
            // gives no sign.
            try
            {
                string path = data.Engine.Data_path + "cache.dat";

                SavingStream stream = new SavingStream(16);
                GetData(stream);

                using FileStream file = File.Create(path);
                stream.Write(file);
            }
            catch { }
        }
        void GetData(SavingStream stream)
        {
            stream += images.Count;

            for (int q = 0; q < images.Count; q++)
            {
                stream += images[q].Path;
                stream += images[q].Size;
                // Dates are stored as file times and converted back with DateTime.FromFileTime
                // when read.
                stream += images[q].Date.ToFileTime();
            }
        }
        void SetData(ReadingStream stream)
        {
            int count = stream;

            for (int q = 0; q < count; q++)
            {
                string path = stream;
                Point size = stream;
                DateTime date = DateTime.FromFileTime(stream);

                images.Add(new ImageSize(path, size, date));
                images_hash.Add(images.Last);
            }
        }






        struct ImageSize : IEqualityComparer<ImageSize>
        {
            public string Path { get; private set; }
            public Point Size { get; private set; }
            public DateTime Date { get; private set; }

            public ImageSize(string path, Point size, DateTime date)
            {
                Path = path;
                Size = size;
                Date = date;
            }

            public override int GetHashCode()
            {
                // Hash and equality use only the path, so two entries for the same path count as
                // the same key.
                return Path.GetHashCode();
            }
            public bool Equals(ImageSize a, ImageSize b)
            {
                return a.Path == b.Path;
            }
            public int GetHashCode(ImageSize node)
            {
                return node.GetHashCode();
            }
        }
    }
}
