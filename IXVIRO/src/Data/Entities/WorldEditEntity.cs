/*
 * Builds a named world edit from a definition tree: lists of cities to add, edit and remove,
 * RoadAdd entries for roads and for rails, and SeaAdd entries. Load either creates fresh lists and
 * fills them through Merge or, when an entity with the same name is already loaded, merges the
 * definition into that one instead. Finishing, saving and disposal do nothing.
 */
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.Data.Entities
{
    public class WorldEditEntity : ILoadData
    {
        public int ID { get; set; }
        public string Name { get; private set; }

        public GrowArray<CityAdd> CitiesAdd { get; private set; }
        public GrowArray<CityEdit> CitiesEdits { get; private set; }
        public GrowArray<CityFind> CitiesRemove { get; private set; }

        public GrowArray<RoadAdd> RoadsAdd { get; private set; }
        public GrowArray<RoadAdd> RailsAdd { get; private set; }

        public GrowArray<SeaAdd> SeaAdd { get; private set; }

        public string Saving_section => "WorldEdits";
        public string Type_name => "world_edit";

        /// <summary>
        /// Leaves Name and all six arrays null, so Load must run before Merge or any array is read.
        /// </summary>
        public WorldEditEntity()
        {
        }

        /// <summary>
        /// Creates all six arrays empty with capacity 8, so Merge can be called directly.
        /// </summary>
        public WorldEditEntity(string name)
        {
            Name = name;
            CitiesAdd = new GrowArray<CityAdd>(8);
            CitiesEdits = new GrowArray<CityEdit>(8);
            CitiesRemove = new GrowArray<CityFind>(8);
            RoadsAdd = new GrowArray<RoadAdd>(8);
            RailsAdd = new GrowArray<RoadAdd>(8);
            SeaAdd = new GrowArray<SeaAdd>(8);
        }

        public void Load(DefValueArray definition, GameEngineData data)
        {
            Name = definition.Name;
            // Looks for an already loaded WorldEditEntity whose name equals this definition's; the
            // predicate casts each candidate to INamedData to read its name.
            WorldEditEntity? existing_edit = data.load_data.Get<WorldEditEntity>(d => ((INamedData)d).Name == Name);
            if (existing_edit != null)
            {
                // Two definitions with one name become one entity: this definition's sections are
                // appended to the existing entity, and this instance is left with a null Name and
                // without the arrays Load would create.
                existing_edit.Merge(definition);
                this.Name = null;
                return;
            }

            // Any arrays from the named constructor are replaced, so the entity holds only what
            // this and later merges add.
            CitiesAdd = new GrowArray<CityAdd>(8);
            CitiesEdits = new GrowArray<CityEdit>(8);
            CitiesRemove = new GrowArray<CityFind>(8);
            RoadsAdd = new GrowArray<RoadAdd>(8);
            RailsAdd = new GrowArray<RoadAdd>(8);
            SeaAdd = new GrowArray<SeaAdd>(8);
            Merge(definition);
        }

        /// <summary>
        /// Appends the six named child sections in order and never clears, so merging the same
        /// definition twice yields each entry twice. Example: a definition with two CityAdd
        /// children and no Sea child adds two CityAdd items and leaves SeaAdd unchanged.
        /// </summary>
        public void Merge(DefValueArray definition)
        {
            AddCitiesAdd(definition.GetChild("CityAdd"));
            AddCitiesEdits(definition.GetChild("CityEdit"));
            AddCitiesRemove(definition.GetChild("CityRemove"));
            // Roads and Rails share one parser and both produce RoadAdd items, kept apart only by
            // the target array passed in.
            AddRoadsAdd(definition.GetChild("Roads"), RoadsAdd);
            AddRoadsAdd(definition.GetChild("Rails"), RailsAdd);
            AddSeaAdd(definition.GetChild("Sea"));
        }

        /// <summary>
        /// Each Add helper treats a null child as an absent section and adds nothing; otherwise
        /// every child becomes one item, in definition order.
        /// </summary>
        private void AddCitiesAdd(DefValueArray? definition)
        {
            if (definition != null)
            {
                for (int i = 0; i < definition.Children.Count; i++)
                {
                    CitiesAdd.Add(new CityAdd(definition.Children[i]));
                }
            }
        }

        private void AddCitiesEdits(DefValueArray? definition)
        {
            if (definition != null)
            {
                for (int i = 0; i < definition.Children.Count; i++)
                {
                    CitiesEdits.Add(new CityEdit(definition.Children[i]));
                }
            }
        }

        private void AddCitiesRemove(DefValueArray? definition)
        {
            if (definition != null)
            {
                for (int i = 0; i < definition.Children.Count; i++)
                {
                    CitiesRemove.Add(new CityFind(definition.Children[i]));
                }
            }
        }

        private void AddRoadsAdd(DefValueArray? definition, GrowArray<RoadAdd> items)
        {
            if (definition != null)
            {
                for (int i = 0; i < definition.Children.Count; i++)
                {
                    items.Add(new RoadAdd(definition.Children[i]));
                }
            }
        }

        private void AddSeaAdd(DefValueArray? definition)
        {
            if (definition != null)
            {
                for (int i = 0; i < definition.Children.Count; i++)
                {
                    SeaAdd.Add(new SeaAdd(definition.Children[i]));
                }
            }
        }

        /// <summary>
        /// All parsing is done in Load, so there is nothing to finish here.
        /// </summary>
        public void EndLoad(DefValueArray definition, GameEngineData data)
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// GetData and SetData are empty, so no edit data passes through the save section.
        /// </summary>
        public void GetData(DataSavingHeader header, DataSavingSection section)
        {

        }

        public void SetData(DataSavingHeader header, DataSavingSection section)
        {

        }
    }
}
