/*
 * A price update that clears the inherited hide string and computes a markup amount from the
 * insurer price fields.
 */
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

        /// <summary>
        /// Returns list price times markup percent, rounded to two places; for example, 200 and 15
        /// give "30". A zero markup returns "0" before the list price is parsed, and non-numeric
        /// text throws FormatException.
        /// </summary>
        public string getRateAmount()
        {
            double insuranceMarkup = Double.Parse( this.insurerMarkUp );

            if (insuranceMarkup == 0)
                return "0";

            double insuranceListPrice = Double.Parse( this.insurerListPrice );

            double quantityRequested = Double.Parse( this.quantityRequested );

            return Math.Round( insuranceListPrice * (insuranceMarkup / 100) , 2).ToString();
        }
    }
}
