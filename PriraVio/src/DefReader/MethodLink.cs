/*
 * Finds an existing definition from a method's inputs and merges that definition into the sender,
 * without writing it out and rewriting it as MethodInvoke does.
 */
using PriraVio.Utility;

namespace PriraVio.DefReader
{
    class MethodLink : IMethod
    {
        MethodParser parser;
        public MethodParser Parser => parser;

        public MethodLink(MethodParser parser)
        {
            this.parser = parser;
        }

        public void Invoke(DefValueArray sender, GrowArray<DefValueArray> data)
        {
            var target = Find(data, parser.inputs);
            if (target == null)
            {
                return;
            }
            target.FinishLoading(data);
            sender.AddOrReplaceInformation(target, false, true);
        }

        /// <summary>
        /// The number of inputs picks the lookup. One input is a top-level name, and two add a
        /// child path. Three are a name plus a value name and the value it must hold, and four add
        /// a child path to that. Any other count finds nothing, and Invoke then does nothing.
        /// </summary>
        private DefValueArray Find(GrowArray<DefValueArray> data, string[] inputs)
        {
            if (inputs.Length == 1)
            {
                return Find(data, inputs[0]);
            }
            if (inputs.Length == 2)
            {
                return Find(data, inputs[0], inputs[1]);
            }
            if (inputs.Length == 3)
            {
                return Find(data, inputs[0], inputs[1], inputs[2]);
            }
            if (inputs.Length == 4)
            {
                return Find(data, inputs[0], inputs[1], inputs[2], inputs[3]);
            }
            return null;
        }

        /// <summary>
        /// Only top-level definitions are searched, with no fallback to children.
        /// </summary>
        private DefValueArray Find(GrowArray<DefValueArray> data, string name)
        {
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i].Name == name)
                {
                    return data[i];
                }
            }

            return null;
        }

        private DefValueArray Find(GrowArray<DefValueArray> data, string name, string path)
        {
            return Find(data, name)?.GetChild(path);
        }

        /// <summary>
        /// Returns the first top-level definition with this name whose value_name reads as
        /// value_value, or that definition's child at path when a path is given.
        /// </summary>
        private DefValueArray Find(GrowArray<DefValueArray> data, string name, string value_name, string value_value, string path = null)
        {
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i].Name == name && data[i].GetString(value_name) == value_value)
                {
                    if (path != null) return data[i].GetChild(path);
                    else return data[i];
                }
            }
            return null;
        }
    }
}
