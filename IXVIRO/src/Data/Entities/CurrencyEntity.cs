/*
 * Describes a currency by symbol, code, conversion factor and display format. A definition whose
 * name is already loaded is merged into that earlier currency instead, and this instance's Name is
 * set to null. GetData and SetData store the five values in one fixed order.
 */
using System;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using IXVIRO.GameWorld.Users;
using PriraVio.DefReader;

namespace IXVIRO.Data.Entities
{
    public class CurrencyEntity : ILoadData, INamedData
    {
        public int ID { get; set; }
        public string Name { get; private set; }
        public string Symbol { get; private set; }
        public string Code { get; private set; }
        public decimal Factor { get; private set; }
        public string Order { get; private set; }

        //

        public string Saving_section => "Currency";
        public string Type_name => "currency";

        //

        public CurrencyEntity()
        {
        }

        public void Load(DefValueArray definition, GameEngineData data)
        {
            Name = definition.Name;
            CurrencyEntity original = data.load_data.Get<CurrencyEntity>((d) => ((INamedData)d).Name == Name);
            if (original is not null)
            {
                original.Merge(definition);
                Name = null;
                return;
            }
            Symbol = definition.GetString("symbol", "");
            Code = definition.GetString("code", "");
            // Factor is clamped to at least 0.000001, so a zero or negative value in the
            // definition becomes 1E-06 rather than 0.
            Factor = Math.Max(definition.GetDecimal("factor", 1), 1E-06m);
            Order = definition.GetString("order", "<!nb>{symbol} {amount}<!nb>");
        }

        public void Merge(DefValueArray definition)
        {
            // Only keys present in the later definition replace values; each missing key keeps the
            // current value, and Factor is clamped as in Load.
            Symbol = definition.GetString("symbol", Symbol);
            Code = definition.GetString("code", Code);
            Factor = Math.Max(definition.GetDecimal("factor", Factor), 1E-06m);
            Order = definition.GetString("order", Order);
        }

        public void EndLoad(DefValueArray definition, GameEngineData data)
        {
        }

        public void Dispose()
        {
        }

        //

        public void GetData(DataSavingHeader header, DataSavingSection section)
        {
            SavingStream stream = section.S_Stream;
            stream += Name;
            stream += Symbol;
            stream += Code;
            stream += Factor;
            stream += Order;
        }

        public void SetData(DataSavingHeader header, DataSavingSection section)
        {
            ReadingStream stream = section.R_Stream;
            Name = stream;
            Symbol = stream;
            Code = stream;
            Factor = stream;
            Order = stream;
        }
    }
}
