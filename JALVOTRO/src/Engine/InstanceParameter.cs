/*
 * Carries one named shader value for a model instance and writes it into the effect parameter of
 * the same name.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.Engine
{
    public struct InstanceParameter
    {
        public string Name { get; private set; }
        public object Value { get; private set; }

        public InstanceParameter(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }

        public void Apply(Effect effect)
        {
            EffectParameter parameter = effect.Parameters[Name];
            // An effect without that parameter is left untouched.
            if (parameter is null) return;

            // Only 2-, 3- and 4-component vectors, float and int are applied; a value of any other
            // type is ignored.
            if (Value is Vector2 vector2) parameter.SetValue(vector2);
            else if (Value is Vector3 vector3) parameter.SetValue(vector3);
            else if (Value is Vector4 vector4) parameter.SetValue(vector4);

            else if (Value is float f) parameter.SetValue(f);
            else if (Value is int i) parameter.SetValue(i);
        }
    }
}
