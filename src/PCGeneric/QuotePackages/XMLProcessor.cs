/*
 * Treats XML files in a folder as quotes. A file waits in the base folder or its autosave
 * subfolder until it is processed, then moves into the archive subfolder. getQuotesToUpdate wraps
 * each file in an XMLQuote and keeps those that report themselves valid, and header and data lines
 * come straight from that quote object. Price merging, purchase-order sync and line-number updates
 * do nothing for this package.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using EVVOVANTools;
using EVVOVANDatabase;

namespace PCGeneric.QuotePackages
{
    class XMLProcessor : BaseQuotePackageProcessor
    {
        public const int id = 9;

        // Xml Quote path
        protected string baseDirectory = "";
        protected string archivePath = "";
        protected string autoSavePath = "";
        
        /// <summary>
        /// databasePath is the base folder; autosave and archive are created beneath it when
        /// missing, so later GetFiles and MoveTo calls find their folders.
        /// </summary>
        public XMLProcessor(string hash, string databasePath)
            : base(hash)
        {
            baseDirectory = databasePath + Path.DirectorySeparatorChar;
            this.autoSavePath = databasePath + Path.DirectorySeparatorChar + "autosave" + Path.DirectorySeparatorChar;
            this.archivePath = databasePath + Path.DirectorySeparatorChar + "archive" + Path.DirectorySeparatorChar;

            var directoryInfo = new DirectoryInfo(baseDirectory);
            if (!directoryInfo.Exists) directoryInfo.Create();
            Directory.CreateDirectory(this.autoSavePath);
            Directory.CreateDirectory(this.archivePath);
        }
        
        public override List<Quote.BaseQuote> getQuotesToUpdate()
        {
            List<Quote.BaseQuote> ret = new List<Quote.BaseQuote>();
            var d = new DirectoryInfo(baseDirectory);
            // GetFiles reads only the top level of a folder, so files already moved into archive
            // are never read again; autosave needs the second call below.
            var files = d.GetFiles("*.xml").ToList();

            d = new DirectoryInfo(autoSavePath);
            files.AddRange(d.GetFiles("*.xml").ToList());

            foreach(var file in files)
            {
                var quote = new Quote.XMLQuote(file.FullName);
                if (quote.isValidQuote())
                    ret.Add(quote);
            }
            return ret;
        }
        
        /// <summary>
        /// Expects XMLQuote items like those getQuotesToUpdate returns; the cast sits outside the
        /// try, so any other type throws. A failed move, e.g. when archive already holds that file
        /// name, is logged and leaves the file in place, so it is listed again on the next call.
        /// </summary>
        public override void clearQuoteToUpdate(List<Quote.BaseQuote> quotesToUpdate)
        {
            foreach (var baseQuote in quotesToUpdate)
            {
                var quote = (Quote.XMLQuote)baseQuote;
                try
                {
                    var file = new FileInfo(quote.getPath());
                    file.MoveTo(archivePath + Path.DirectorySeparatorChar + file.Name);
                }
                catch(Exception e)
                {
                    Debug.writeLine("Failed moving XML file to archive '" + quote.getQuoteNumber() + "' '" + quote.getPath() + "' ", e);
                }
            }
        }
        
        public override bool isQuoteNumberValid(Quote.BaseQuote quote)
        {
            return ((Quote.XMLQuote) quote).isValidQuote();
        }
     
        public override PartscheckSoap.PartscheckService.HeaderLines getHeaderLine(Quote.BaseQuote quote)
        {
            return ((Quote.XMLQuote)quote).getHeaderLine();
        }
        
        public override PartscheckSoap.PartscheckService.DataLines[] getDataLines(Quote.BaseQuote quote, string filterPattern)
        {
            return ((Quote.XMLQuote)quote).getDataLines();
        }
        
        public override string getFileFilter(Quote.BaseQuote quote)
        {
            return "";
        }
        
        public override void syncPurchaseOrders()
        {
        }
        
        public override void updateLineNumberItems()
        {
        }
        
        public override void mergePriceUpdates()
        {
        }
    }
}
