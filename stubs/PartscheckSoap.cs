// Stand-in for the Partscheck SOAP service and its client (PartscheckSoap.PCSoap and the PartscheckService types).
// The service is a folder on this machine, named by the setting Partscheck.soapUrl (a file: URL), with a folder
// for each client hash holding plain JSON that a person or a test writes and reads:
//   config.json            the client's ConfigData (a hash without one is refused, as the service does)
//   quotes.json            the quote numbers waiting to be sent (getList, clearList)
//   imports/N.json         each import that sendData records: header, lines and the images that uploadImage adds
//   orders/QUOTE.json      the purchase orders waiting for a quote (OrderData_V2); moved to orders/synced/ once synced
//   priceupdates.json      the price updates waiting; fetchAllPriceUpdates hands them out once, into priceupdates.fetched.json
//   newlines.json          the line numbers sent back with updateNewItemLineNo
//   statusflags.json       the status flag packets sent back as "JSON:" through getWaitingPurchaseOrderList
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PartscheckSoap.PartscheckService;

namespace PartscheckSoap.PartscheckService
{
    public class ConfigData
    {
        public string ConfigID, ConfigPath, ConfigPeakStart, ConfigPeakEnd, ConfigIntervalOff, ConfigIntervalPeak;
        public string ReserveSetting1, ReserveSetting2, ReserveSetting3, ReserveSetting4, ReserveSetting5;
    }

    public class HeaderLines
    {
        public string localAppVersion, QuoteNo, ClaimNo, CustName, EstimatorName, Rego, VINNo;
        public string VehMake, VehModel, VehModelNo, VehSeries, VehBodyStyle, VehColour, VehTransmission, VehMonth, VehYear;
    }

    public class DataLines
    {
        public string QuoteNo, LineNo, AddlQuoteNo, LineQty, ItemType, Description, PartNR, TradePrice;
    }

    public class PriceUpdate
    {
        public string quoteNr, LineNo, draftID_fPK, draftItemID_fPK, insPartNr, insListPrice, insMarkup, QtyRequested, QtyQuoted, partDescn;
    }

    public class PurchaseOrderHeader_V2
    {
        public string poID, quoteNr, poNumber, poDate, isCredit, poStatusDescn, supplierID, clientName, clientABN, clientStreet, clientSuburb;
        public string clientPostCode, clientContactPh, clientContactFax, clientContactEmail, stateDescn, countryDescn, poTotalValueCost, poTotalValueRetail;
    }

    public class PurchaseOrderData_V2
    {
        public string poID, poItemID_PK, quoteNr, poNumber, partDescn, partNr, LineNo, dateSent, dateReceived, supplierInvNr, supplierCreditNr;
        public string supplierPartNr, partCost, partRetail, qtyOrdered, qtySupplied, qtyCredited;
    }

    public class OrderData_V2
    {
        public PurchaseOrderHeader_V2[] POHeaderLines_V2 = new PurchaseOrderHeader_V2[0];
        public PurchaseOrderData_V2[] PODataLines_V2 = new PurchaseOrderData_V2[0];
    }
}

namespace PartscheckSoap
{
    public static class PCSoap
    {
        public static ConfigData getConfig(string hash)
        {
            string file = clientFile(hash, "config.json");

            if (!File.Exists(file))
                throw new Exception("The service refused the client hash '" + hash + "'");

            return read<ConfigData>(file);
        }

        public static string[] getList(string hash)
        {
            return readOrNew<string[]>(clientFile(hash, "quotes.json"));
        }

        public static void clearList(string hash, string[] quotes)
        {
            write(clientFile(hash, "quotes.json"), getList(hash).Where(quote => !quotes.Contains(quote)).ToArray());
        }

        public static int sendData(string hash, HeaderLines header, DataLines[] lines)
        {
            string folder = clientFile(hash, "imports");
            Directory.CreateDirectory(folder);

            int importId = Directory.GetFiles(folder, "*.json").Length + 1;
            write(Path.Combine(folder, importId + ".json"), new JObject(
                new JProperty("header", JObject.FromObject(header)),
                new JProperty("lines", JArray.FromObject(lines ?? new DataLines[0])),
                new JProperty("images", new JArray())));

            return importId;
        }

        public static void uploadImage(string hash, int importId, string image)
        {
            string file = Path.Combine(clientFile(hash, "imports"), importId + ".json");
            JObject import = read<JObject>(file);
            ((JArray)import["images"]).Add(image);
            write(file, import);
        }

        /// <summary>
        /// The quotes with purchase orders waiting; a "JSON:" packet in place of the hash sends back status flags.
        /// </summary>
        public static string[] getWaitingPurchaseOrderList(string hash)
        {
            if (hash.StartsWith("JSON:"))
            {
                JObject packet = JObject.Parse(hash.Substring("JSON:".Length));
                append(clientFile((string)packet["hash"], "statusflags.json"), packet);
                return new string[0];
            }

            string folder = clientFile(hash, "orders");
            if (!Directory.Exists(folder))
                return new string[0];

            return Directory.GetFiles(folder, "*.json").OrderBy(file => file).Select(Path.GetFileNameWithoutExtension).ToArray();
        }

        public static OrderData_V2 getPurchaseOrders(string hash, string quoteNr)
        {
            return read<OrderData_V2>(Path.Combine(clientFile(hash, "orders"), quoteNr + ".json"));
        }

        public static void purchaseOrderSynced(string hash, string quoteNr)
        {
            string orders = clientFile(hash, "orders");
            string file = Path.Combine(orders, quoteNr + ".json");
            string synced = Path.Combine(orders, "synced");

            if (!File.Exists(file))
                return;

            Directory.CreateDirectory(synced);
            File.Move(file, Path.Combine(synced, quoteNr + ".json"), true);
        }

        public static PriceUpdate[] fetchAllPriceUpdates(string hash)
        {
            string file = clientFile(hash, "priceupdates.json");
            PriceUpdate[] updates = readOrNew<PriceUpdate[]>(file);

            if (File.Exists(file))
                File.Move(file, clientFile(hash, "priceupdates.fetched.json"), true);

            return updates;
        }

        public static void updateNewItemLineNo(string hash, string draftItemId, string lineNo)
        {
            append(clientFile(hash, "newlines.json"), new JObject(new JProperty("draftItemId", draftItemId), new JProperty("lineNo", lineNo)));
        }

        private static string clientFile(string hash, string name)
        {
            string url = EVVOVANTools.Config.get("Partscheck", "soapUrl", "");

            if (!url.StartsWith("file:"))
                throw new Exception("The Partscheck service '" + url + "' can't be reached: Partscheck.soapUrl must name a folder as a file: URL");

            string root = url.StartsWith("file://") ? new Uri(url).LocalPath : url.Substring("file:".Length);
            return Path.Combine(root, hash, name);
        }

        private static T read<T>(string file)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
        }

        private static T readOrNew<T>(string file) where T : class
        {
            return File.Exists(file) ? read<T>(file) : JsonConvert.DeserializeObject<T>("[]");
        }

        private static void append(string file, JToken entry)
        {
            JArray entries = File.Exists(file) ? read<JArray>(file) : new JArray();
            entries.Add(entry);
            write(file, entries);
        }

        private static void write(string file, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            File.WriteAllText(file, JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
