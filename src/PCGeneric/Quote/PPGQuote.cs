/*
 * A quote that also carries its queue import status, which later picks the version tag sent in its
 * header.
 */
namespace PCGeneric.Quote
{
    class PPGQuote : BaseQuote
    {
        protected string importStatus = "";

        public PPGQuote(string quoteNumber, string importStatus)
            : base(quoteNumber)
        {
            this.importStatus = importStatus;
        }

        public string getImportStatus()
        {
            return this.importStatus;
        }
    }
}
