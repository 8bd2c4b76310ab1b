/*
 * Builds a price update with the AQ package's logic, only setting magicHideString to empty.
 */
using PartscheckSoap.PartscheckService;

namespace PCGeneric.QuotePackages.VQSIGEN
{
    class VQSIGENPriceUpdate : PCGeneric.QuotePackages.AQ.AQPriceUpdate
    {
        public VQSIGENPriceUpdate(PriceUpdate priceUpdate)
            : base(priceUpdate)
        {
            magicHideString = "";
        }
    }
}
