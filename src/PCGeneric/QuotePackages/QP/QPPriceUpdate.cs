using System;

namespace PCGeneric.QuotePackages.QP
{
    public class QPPriceUpdate: PCGeneric.QuotePackages.AQ.AQPriceUpdate
    {
        public QPPriceUpdate(PartscheckSoap.PartscheckService.PriceUpdate priceUpdate)
            : base(priceUpdate)
        {
            this.magicHideString = "";
        }

        public string getRateAmount()
        {
            string insuranceMarkupAsStr = this.insurerMarkUp;
            double insuranceMarkup = Double.Parse( insuranceMarkupAsStr );

            if (insuranceMarkup == 0)
                return "0";

            string insuranceListPriceAsStr = this.insurerListPrice;
            double insuranceListPrice = Double.Parse( insuranceListPriceAsStr );

            string quantityRequestedAsStr = this.quantityRequested;
            double quantityRequested = Double.Parse( quantityRequestedAsStr );

            return Math.Round( insuranceListPrice * (insuranceMarkup / 100) , 2).ToString();
        }
    }
}
