/*
 * Stores a gross threshold and a tax value; when built from a definition, Gross is the defined
 * gross times 100, so 500 becomes 50000.
 */
using IXVIRO.Data;
using PriraVio.DefReader;

namespace IXVIRO.GameWorld;

public struct TaxBracket
{
    public TaxBracket(long gross, int tax)
    {
        this.Gross = gross;
        this.Tax = tax;
    }

    public TaxBracket(DefValueArray definition)
    {
        this.Gross = definition.GetLong("gross", 0) * 100;
        this.Tax = definition.GetInt("tax");
    }

    public long Gross { get; private set; }
    public int Tax { get; private set; }
}
