/*
 * Edits a currency definition's symbol, code, factor and display order. The constructor looks for
 * the built-in currency whose name matches the definition and uses its values as defaults. Without
 * a match, the fields default to empty strings, a factor of 1 and a default order template.
 * FormatOrder produces the preview for the order field.
 */
using IXVIRO.Data;
using IXVIRO.UI.MainMenu;
using PriraVio.DefReader;
using System;
using System.Linq;
using System.Text;
using JALVOTRO;

namespace IXVIRO.UI.Modding
{
    public class ModCurrency : ModEditTools
    {
        private ModCurrency(ModDefineEdit edit, DefValueArray definition) : base(edit, definition)
        {
            for (int i = 0; i < MainData.Currencies.Length; i++)
            {
                if (MainData.Currencies[i].Name == Definition.Name)
                {
                    existing = MainData.Currencies[i];
                    break;
                }
            }
            CreateControls();
        }

        public static void Add(ModDefineEdit edit, DefValueArray definition)
        {
            new ModCurrency(edit, definition);
        }

        Data.Entities.CurrencyEntity existing;

        private void CreateControls()
        {
            AddValue("symbol", Localization.GetMods("d_currency_symbol"), existing == null ? "" : existing.Symbol, n=> n);
            AddValue("code", Localization.GetMods("d_currency_code"), existing == null ? "" : existing.Code, n => n);
            // The factor must lie between 0.000001 and decimal.MaxValue.
            AddValue("factor", Localization.GetMods("d_currency_factor"), 0.000001M, decimal.MaxValue, existing == null ? 1M : existing.Factor, false);
            AddValue("order", Localization.GetMods("d_currency_order"), existing == null ? "<!nb>{symbol} {amount}<!nb>" : existing.Order, FormatOrder);
        }

        private string FormatOrder(string order)
        {
            // The preview uses the saved definition values, not the string passed in. The amount
            // is ceil(1,000,000 × factor), so a factor of 1 gives 1000000 and a factor of 0.000001
            // gives 1.
            var amount = Math.Ceiling(1_00000000 * Definition.GetDecimal("factor", existing == null ? 1M : existing.Factor) / 100);
            var str = Definition.GetString("order", existing == null ? "" : existing.Order);
            var symbol = Definition.GetString("symbol", existing == null ? "" : existing.Symbol);

            return str.Replace("{amount}", StrConversions.CleanNumberWithPlus(amount, 0)).Replace("{symbol}", symbol);
        }
    }
}
