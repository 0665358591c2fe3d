/*
 * Pairs a name with a SmartNumber made from a long or decimal value; EquationParser returns that
 * number when an equation names it exactly.
 */
namespace PriraVio.Utility
{
    public struct EquationVariable
    {
        public string Name { get; private set; }
        public SmartNumber Number { get; private set; }

        public EquationVariable(string name, long value)
        {
            this.Name = name;
            this.Number = SmartNumber.Get(value);
        }
        public EquationVariable(string name, decimal value)
        {
            this.Name = name;
            this.Number = SmartNumber.Get(value);
        }
    }
}
