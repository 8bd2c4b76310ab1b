/*
 * Holds a quote number as a string, set by the constructor and returned by both the getter and
 * ToString.
 */
using System;

namespace PCGeneric.Quote
{
    class BaseQuote
    {
        protected string quoteNumber = "";

        public BaseQuote(string quoteNumber)
        {
            this.quoteNumber = quoteNumber;
        }

        public string getQuoteNumber()
        {
            return this.quoteNumber;
        }

        public override String ToString()
        {
            return this.quoteNumber;
        }
    }
}
