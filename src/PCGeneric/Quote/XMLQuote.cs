/*
 * Reads a quote from an XML file on disk and turns it into the header and data-line types of the
 * Partscheck service. The constructor reads the whole file into xmlDocument, and parseXML then
 * takes the quote number from the first AssessmentNumber element; isValidQuote reports whether
 * both steps succeeded. getHeaderLine and getDataLines search the same loaded document each time
 * they are called. If loading failed, the document stays empty, so they return a header with no
 * vehicle fields and no data lines.
 */
using EVVOVANTools;
using PartscheckSoap.PartscheckService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace PCGeneric.Quote
{
    class XMLQuote : BaseQuote
    {
        /// <summary>
        /// Path the quote was loaded from; set before loading, so it is kept even when reading or
        /// parsing fails.
        /// </summary>
        protected string path = "";
        /// <summary>
        /// True only when the file loaded and an AssessmentNumber element was found; any exception
        /// in the constructor leaves it false.
        /// </summary>
        protected bool isValid = false;
        protected XmlDocument xmlDocument = new XmlDocument();

        /// <summary>
        /// Any failure while reading or parsing is logged and swallowed, so callers must check
        /// isValidQuote rather than expect an exception.
        /// </summary>
        public XMLQuote(string path)
            : base("UNSET")
        {
            try
            {
                this.path = path;
                var xml = getXMLFileContent(path);
                // With no resolver, the document does not fetch external resources such as DTDs or
                // external entities while loading.
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(xml);
                isValid = parseXML();
            }
            catch (Exception)
            {
                Debug.writeLine("Failed to parse xml file '" + path + "'", ErrorLevel.CRITICAL);
            }
        }

        public string getPath()
        {
            return this.path;
        }

        public bool isValidQuote()
        {
            return isValid;
        }

        /// <summary>
        /// Takes the text of the first AssessmentNumber anywhere in the document. It returns false
        /// without changing quoteNumber when there is none.
        /// </summary>
        protected bool parseXML()
        {
            var quoteNoNode = xmlDocument.GetElementsByTagName(
                "AssessmentNumber");
            if (quoteNoNode.Count == 0)
                return false;
            else
            {
                this.quoteNumber = quoteNoNode[0].InnerText;
                return true;
            }
        }

        /// <summary>
        /// Fills vehicle fields from the children of the first Model element whose xsi:type is
        /// FullModelType; fields with no matching child keep their defaults.
        /// </summary>
        public HeaderLines getHeaderLine()
        {
            var header = new HeaderLines();
            header.localAppVersion = "XML|v" + Config.getVersion();
            header.QuoteNo = quoteNumber;
            var modelNodes = xmlDocument.GetElementsByTagName("Model");

            foreach (XmlNode modelNode in modelNodes)
            {
                string modelType = modelNode.Attributes["xsi:type"]?.Value;
                if (modelType != "FullModelType") continue;
                foreach (XmlNode node in modelNode.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "ManufacturerName":
                            header.VehMake = node.InnerText;
                            break;
                        case "ManufDatCode":
                            header.VehYear = node.InnerText;
                            break;
                        case "ModelName":
                            header.VehModel = node.InnerText;
                            break;
                        case "ModelOptions":
                            header.VehModelNo = node.InnerText;
                            break;
                        case "SModelCode":
                            header.VINNo = node.InnerText;
                            break;
                        case "VehicleType":
                            header.VehSeries = node.InnerText;
                            break;
                        // Partial name matches: a child name containing several of these words
                        // sets each matching field, and a later matching child overwrites an
                        // earlier one.
                        default:
                            //these change by vehicel same sa the model year so check for existence
                            if (node.Name.Contains("BodyColour"))
                                header.VehColour = node.InnerText;
                            if (node.Name.Contains("GearBox"))
                                header.VehTransmission = node.InnerText;
                            if (node.Name.Contains("Originator"))
                                header.EstimatorName = node.InnerText;
                            if (node.Name.Contains("vehReg"))
                                header.Rego = node.InnerText;
                            break;
                    }
                }
                // Stops after the first FullModelType model, so any later ones are ignored.
                break;
            }
            return header;
        }

        /// <summary>
        /// Builds one line for each Part element whose xsi:type is ValidPartType. Every line gets
        /// the same quoteNumber, and unrecognised child elements are skipped.
        /// </summary>
        public DataLines[] getDataLines()
        {
            List<DataLines> dataLines = new List<DataLines>();
            var partNodes = xmlDocument.GetElementsByTagName("Part");

            foreach (XmlNode partNode in partNodes)
            {
                string partType = partNode.Attributes["xsi:type"]?.Value;
                if (partType != "ValidPartType") continue;
                DataLines dataLine = new DataLines();
                dataLine.QuoteNo = quoteNumber;
                foreach (XmlNode node in partNode.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "Amount":
                            dataLine.TradePrice = node.InnerText;
                            break;
                        case "BettermentDeductionPcnt":
                            dataLine.AddlQuoteNo = node.InnerText;
                            break;
                        case "ChangeAmount":
                            dataLine.ItemType = node.InnerText;
                            break;
                        case "DescriptionText":
                            dataLine.Description = node.InnerText;
                            break;
                        case "GuideNumber":
                            dataLine.LineNo = node.InnerText;
                            break;
                        case "PartNumber":
                            dataLine.PartNR = node.InnerText;
                            break;
                        default:
                            break;
                    }
                }
                dataLines.Add(dataLine);
            }
            return dataLines.ToArray();
        }

        /// <summary>
        /// FileMode.Open throws if the file does not exist; the constructor catches that and leaves
        /// the quote invalid.
        /// </summary>
        protected string getXMLFileContent(string path)
        {
            using (StreamReader quoteReader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read)))
            {
                return quoteReader.ReadToEnd();
            }
        }
    }
}
