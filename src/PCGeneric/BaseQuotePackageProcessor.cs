using PartscheckSoap;
using PartscheckService = PartscheckSoap.PartscheckService;
using PCGeneric.Quote;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PCGeneric
{
    /// <summary>
    /// Base class for processing quote packages.
    /// </summary>
    abstract class BaseQuotePackageProcessor
    {
        /// <summary>
        /// Each package processor declares its own constant id, and PCUser matches the configured
        /// ConfigID against these ids to choose the processor.
        /// </summary>
        public const int id = -1;

        /// <summary>
        /// Hash provided for parts check download.
        /// </summary>
        protected string hash = "";

        /// <summary>
        /// Path to images that should be uploaded.
        /// </summary>
        protected string imagesPath = "";

        /// <summary>
        /// Max number of images that should be uploaded pre quote.
        /// </summary>
        protected int maxImages = -1;
        
        /// <summary>
        /// The hash identifies the Parts Check user on every SOAP call this processor makes,
        /// including the image uploads.
        /// </summary>
        public BaseQuotePackageProcessor(string hash)
        {
            this.hash = hash;
        }

        /// <summary>
        /// Prepare the processor package to run.
        /// </summary>
        /// <returns>
        /// True if the package has the correct configuration, otherwise false.
        /// </returns>
        public virtual bool setup()
        {
            return true;
        }

        /// <summary>
        /// Upload the quote to Parts Check.
        /// </summary>
        /// <param name="quote">
        /// The quote being uploaded.
        /// </param>
        /// <returns>
        /// True if sent, otherwise false.
        /// </returns>
        public bool sendQuote(BaseQuote quote, string filterPattern)
        {
            // An invalid quote returns before anything is sent to Parts Check. PCUser still clears
            // it because it checks isQuoteNumberValid again itself.
            if (!this.isQuoteNumberValid(quote))
                return false;

            PartscheckService.HeaderLines header = this.getHeaderLine(quote);

            PartscheckService.DataLines[] datalines = this.getDataLines(quote, filterPattern);

            // A result of -1 means the import failed. Any other value is the import id that ties
            // the image uploads to this import.
            int importId = PartscheckSoap.PCSoap.sendData(hash, header, datalines);

            if (importId == -1)
            {
                EVVOVANTools.Debug.writeLine("Import has failed for quote '" + quote.getQuoteNumber() + "'", EVVOVANTools.ErrorLevel.CRITICAL);
                return false;
            }

            EVVOVANTools.Debug.writeLine("Starting Image Upload", EVVOVANTools.ErrorLevel.DEBUG);
            // Images are matched with getFileFilter, not with filterPattern, which only shapes the
            // data lines. The upload result is ignored, so a sent quote reports true even when no
            // image went up.
            this.uploadImages(quote, importId, this.getFileFilter(quote));
            EVVOVANTools.Debug.writeLine("Ending Image Upload", EVVOVANTools.ErrorLevel.DEBUG);

            return true;
        }

        /// <summary>
        /// Processes quote request returning true or false based upon
        /// success of the operation.
        /// </summary>
        /// <param name="quote">
        /// Quote being processed.
        /// </param>
        /// <returns>
        /// True if processed, otherwise false.
        /// </returns>
        public bool processQuoteRequest(BaseQuote quote, string filterPattern)
        {
            // Control requests are recognised by their ToString text, ignoring case. They count as
            // handled without being sent, so the caller clears them.
            switch (quote.ToString().ToUpperInvariant())
            {
                case "UPDATE_CONFIG":
                    return true;
                case "SEND_ERROR_REPORT":
                    return true;
                default:
                    break;
            }
            return this.sendQuote(quote, filterPattern);
        }

        /// <summary>
        /// Gets the quotes to be updated.
        /// </summary>
        public abstract List<BaseQuote> getQuotesToUpdate();

        /// <summary>
        /// Triggers resetting the quote as updated so it no
        /// longer appears in the quotes to update.
        /// </summary>
        public abstract void clearQuoteToUpdate(List<BaseQuote> quotesToUpdate);

        /// <summary>
        /// Checks if the quote number is valid to be imported
        /// and sent to partscheck.
        /// </summary>
        /// <param name="quote">
        /// Quote number being checked.
        /// </param>
        /// <returns>
        /// True if valid, otherwise false.
        /// </returns>
        public abstract bool isQuoteNumberValid(BaseQuote quote);

        /// <summary>
        /// Get's the header for a particular quote package.
        /// </summary>
        /// <param name="quote">
        /// Actual quote with header data.
        /// </param>
        /// <returns>
        /// Data in the format expected by Parts Check.
        /// </returns>
        public abstract PartscheckService.HeaderLines getHeaderLine(BaseQuote quote);

        /// <summary>
        /// Get's a particular quotes data lines.
        /// </summary>
        /// <param name="quote">
        /// Actual quote with data lines.
        /// </param>
        /// <returns>
        /// Data in the format expected by Parts Check.
        /// </returns>
        public abstract PartscheckService.DataLines[] getDataLines(BaseQuote quote, string filterPattern);

        /// <summary>
        /// Gets a hardcoded or algorithmic file filter for the images.
        /// </summary>
        public abstract string getFileFilter(BaseQuote quote);

        /// <summary>
        /// Uploads a list of images to partscheck for a specific quote.
        /// </summary>
        /// <param name="quote">
        /// Quote to uploade images to.
        /// </param>
        /// <param name="importId">
        /// The Import ID.
        /// </param>
        /// <param name="filterPattern">
        /// Wildcard filter for looking for image names.
        /// </param>
        /// <returns>
        /// True if uploads were attempted, otherwise false.
        /// </returns>
        public virtual bool uploadImages(BaseQuote quote, int importId, string filterPattern)
        {
            DirectoryInfo imageDir;

            // The DirectoryInfo constructor throws on a null or malformed path. That is reported
            // as no upload attempted rather than raised.
            try
            {
                imageDir = new DirectoryInfo(this.imagesPath);
            }
            catch (Exception ex)
            {
                return false;
            }

            if(imagesPath == "" || !imageDir.Exists)
            {
                return false;
            }

            // GetFiles does not guarantee any order, so which files fall within the maxImages cap
            // depends on the file system.
            List<FileInfo> files = imageDir.GetFiles(filterPattern).ToList();
            int count = 0;
            string image;

            foreach (FileInfo file in files)
            {
                // The cap is checked before each upload. With maxImages at 0 or the default -1, no
                // image is uploaded.
                if (!(count < maxImages))
                {
                    break;
                }

                image = EVVOVANLib.ImageCompressor.compressImageToString(file);

                EVVOVANTools.Debug.writeLine("Uploading Image '" + file.Name + "'", EVVOVANTools.ErrorLevel.DEBUG);

                PartscheckSoap.PCSoap.uploadImage(hash, importId, image);

                // This counts attempts, since the uploadImage result is not checked.
                count++;
            }

            return true;
        }

        /// <summary>
        /// Counts non-overlapping occurrences. For example, needle "\"" in a"b"c gives (5 - 3) / 1
        /// = 2. The needle must not be empty, because its length is the divisor.
        /// </summary>
        protected int countOccurences(String needle, String haystack)
        {
            return (haystack.Length - haystack.Replace(needle, "").Length) / needle.Length;
        }

        protected string maxLengthString(string str, int length)
        {
            if (str == null)
                return str;

            // Each double quote in the text lowers the allowed length by one. For example, length
            // 10 with a 15-character string holding 2 quotes gives delta 8, so the first 8
            // characters are kept.
            int delta = length - countOccurences("\"", str);

            if (str.Length > delta)
            {
                return str.Substring(0, delta);
            }
            else
                return str;
        }
        
        public abstract void syncPurchaseOrders();

        public abstract void updateLineNumberItems();

        public abstract void mergePriceUpdates();
    }
}
