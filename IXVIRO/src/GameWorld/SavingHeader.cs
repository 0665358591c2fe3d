/*
 * Forms the save-file header: data and game versions, a demo flag, and a table of entity names.
 * While saving, SaveEntity writes each entity as an index into that table and adds it on first
 * use; names added after GetData are not in the written table. While loading, SetData resolves
 * each name through GameEngineData, and LoadEntity turns stored indices back into entities.
 */
namespace IXVIRO.GameWorld
{
    using IXVIRO.Data;
    using IXVIRO.Data.Entities;
    using JALVOTRO.Engine;
    using JALVOTRO.Utility;

    using System;
    using PriraVio.Utility;
    using Version = PriraVio.Utility.Version;

    public class SavingHeader
    {
        private struct EntityInfo
        {
            public string name;
            public ILoadData entity;
        }

        /// <summary>
        /// Position in this array is the index written to the stream for that entity.
        /// </summary>
        private GrowArray<EntityInfo> entities;

        public Version Version_data
        {
            get; private set;
        }
        public Version Version_game
        {
            get; private set;
        }
        public bool Demo
        {
            get; private set;
        }

        public SavingHeader(Version version_data, Version version_game, bool demo)
        {
            this.Version_data = version_data;
            this.Version_game = version_game;
            this.Demo = demo;
            this.entities = new GrowArray<EntityInfo>(8);
        }
        public SavingHeader(ReadingStream stream, GameEngineData data)
        {
            this.entities = new GrowArray<EntityInfo>(8);
            this.SetData(stream, data);
        }

        /// <summary>
        /// False when any saved name could not be resolved to loaded data.
        /// </summary>
        public bool EntitiesValid()
        {
            for (int i = 0; i < this.entities.Count; i++)
                if (this.entities[i].entity == null)
                    return false;

            return true;
        }

        /// <summary>
        /// Looks up by reference. Example: three distinct entities get 0, 1 and 2, and saving the
        /// first again writes 0.
        /// </summary>
        public void SaveEntity(SavingStream stream, ILoadData entity)
        {
            for (int i = 0; i < this.entities.Count; i++)
            {
                if (this.entities[i].entity == entity)
                {
                    stream += i;
                    return;
                }
            }

            stream += this.entities.Count;
            this.entities.Add(new EntityInfo() { name = entity.Name, entity = entity });
        }
        /// <summary>
        /// The index is not range-checked; `as T` yields null for an unresolved entry or a
        /// different type.
        /// </summary>
        public T LoadEntity<T>(ReadingStream stream) where T : class, ILoadData
        {
            var index = (int)stream;
            return this.entities[index].entity as T;
        }

        public void GetData(SavingStream stream)
        {
            stream += this.Version_data;
            stream += this.Version_game;
            stream += this.Demo;
            stream += this.entities.Count;
            for (int i = 0; i < this.entities.Count; i++)
                stream += this.entities[i].name;
        }
        public void SetData(ReadingStream stream, GameEngineData data)
        {
            this.Version_data = (Version)stream;
            this.Version_game = (Version)stream;
            this.Demo = (bool)stream;
            int count = (int)stream;
            // Counts above one million are rejected before anything is read.
            if (count > 1000000) throw new Exception("Too many entities.");
            for (int i = 0; i < count; i++)
            {
                var name = (string)stream;
                var entity = data.GetLoadData(name);
                // A "PC9" name that cannot be found falls back to "vehicle_pv9".
                if(entity == null && name == "PC9")
                    entity = data.GetLoadData("vehicle_pv9");
                // Unresolved names are kept with a null entity so later indices stay aligned.
                this.entities.Add(new EntityInfo() { name = name, entity = entity });
            }
        }
    }
}
