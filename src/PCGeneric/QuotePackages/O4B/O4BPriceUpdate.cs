/*
 * A price update that adds no state of its own and exposes the inherited item type as the part
 * type.
 */
namespace PCGeneric.QuotePackages.O4B
{
    public class O4BPriceUpdate: PCGeneric.QuotePackages.AQ.AQPriceUpdate
    {
        public O4BPriceUpdate(PartscheckSoap.PartscheckService.PriceUpdate priceUpdate)
            : base(priceUpdate)
        {
            
        }

        public string getPartType()
        {
            return this.itemType;
        }
    }
}
