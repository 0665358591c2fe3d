/*
 * Copies a named definition as text, applies text substitutions, reparses it and merges the result
 * into the sender.
 */
using PriraVio.Utility;

namespace PriraVio.DefReader
{
    public class MethodInvoke : IMethod
    {
        MethodParser parser;
        public MethodParser Parser => parser;

        public MethodInvoke(MethodParser parser)
        {
            this.parser = parser;
        }

        /// <summary>
        /// inputs[0] names the definition, and the following inputs form (old, new) pairs applied
        /// as plain string replacements over the whole written text, names included; an unpaired
        /// last input is ignored. With inputs Base, red, blue, every "red" in Base's text becomes
        /// "blue" before it is parsed again.
        /// </summary>
        public void Invoke(DefValueArray sender, GrowArray<DefValueArray> data)
        {
            if (parser.inputs.Length == 0)
            {
                return;
            }
            var target = Find(data, parser.inputs[0]);
            if (target == null)
            {
                return;
            }
            DefValueWriter writer = new DefValueWriter();
            writer.Write(target);
            string text = writer.GetText();
            for (int i = 1; i + 1 < parser.inputs.Length; i += 2)
            {
                text = text.Replace(parser.inputs[i], parser.inputs[i + 1]);
            }
            target = DefValueParser.Get(text, "");
            target.FinishLoading(data);
            sender.AddOrReplaceInformation(target, false, true);
        }

        /// <summary>
        /// Checks top-level names first; only when data holds a single definition are its direct
        /// children searched as well.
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

            if (data.Count == 1)
            {
                for (int i = 0; i < data[0].Children.Count; i++)
                {
                    if (data[0].Children[i].name == name)
                    {
                        return data[0].Children[i];
                    }
                }
            }
            return null;
        }
    }
}
