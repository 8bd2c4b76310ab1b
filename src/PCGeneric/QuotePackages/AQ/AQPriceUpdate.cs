/*
 * Wraps one price update, decoding its partDescn text as JSON into a string dictionary when
 * constructed. Properties return fields straight from the update, or read the decoded packet and
 * replace null values with defaults. partRemarks builds a remark of at most 30 characters by
 * trying shorter formats in turn.
 */
namespace PCGeneric.QuotePackages.AQ
{
	using System;
	using System.Collections.Generic;
	using PartscheckSoap;

	public class AQPriceUpdate
	{
		protected PartscheckSoap.PartscheckService.PriceUpdate priceUpdate;
		protected Dictionary<string, string> jsonPacket;
		protected string magicHideString=".C ";

		public AQPriceUpdate( PartscheckSoap.PartscheckService.PriceUpdate priceUpdate)
		{
			this.priceUpdate=priceUpdate;
			// Each packet property indexes this dictionary directly, so the JSON must hold every
			// key that is read.
			jsonPacket=EVVOVANTools.JSON.decode<Dictionary<string, string>>(priceUpdate.partDescn);
		}

		public string quoteNumber { get { return priceUpdate.quoteNr; } }
		public string lineNumber  { get { return priceUpdate.LineNo; } }
		public string accountCode { get { if (jsonPacket["accountCode"]==null) return ""; else return jsonPacket["accountCode"]; } }
		/// <summary>
		/// Both null and empty become "0", so callers always get a numeric-looking default.
		/// </summary>
		public string costPrice   { get { if (jsonPacket["costPrice"]==null||jsonPacket["costPrice"]=="") return "0"; else return jsonPacket["costPrice"]; } }
		public string supplierQuoteNumber { get { if (jsonPacket["supplierQuoteNr"]==null) return ""; else return jsonPacket["supplierQuoteNr"]; } }
		public string itemType { get { if (jsonPacket["itemType"]==null) return ""; else return jsonPacket["itemType"]; } }
		public string insurerPartNumber { get { return priceUpdate.insPartNr; } }
		public string insurerMarkUp { get { return priceUpdate.insMarkup; } }
		public string partRemarks
		{
			get
			{
				// The part remark field holds at most 30 characters
				string rslt;

				// With the 3-character prefix and a 10-character date this is 24 characters plus
				// both codes. For example, codes "ABC123" and "Q45678" give 36, so the second
				// format is used at exactly 30.
				rslt=magicHideString+"P/Check: "+accountCode+" "+supplierQuoteNumber+" "+DateTime.Now.ToString("dd/MM/yyyy");
				if (rslt.Length>30)
				{
					rslt=magicHideString+"PC:"+accountCode+" "+supplierQuoteNumber+" "+DateTime.Now.ToString("dd/MM/yyyy");
				}
				if (rslt.Length>30)
				{
					rslt=magicHideString+"PC:"+accountCode+" "+supplierQuoteNumber+" "+DateTime.Now.ToString("ddMMyy");
				}
				if (rslt.Length>30)
				{
					rslt=magicHideString+"P:"+accountCode+" "+supplierQuoteNumber+" "+DateTime.Now.ToString("ddMM");
				}
				if (rslt.Length>30)
				{
					rslt=magicHideString+"PC:"+accountCode+" "+supplierQuoteNumber;
				}
				// If even the dateless format is too long, the codes are cut off at 30 characters.
				if (rslt.Length>30)
				{
					rslt=rslt.Substring(0,30);
				}
				return rslt;
			}
		}
		public string partDescription { get { if (jsonPacket["partDescn"]==null) return ""; else return jsonPacket["partDescn"]; } }
		public string quantityRequested { get { return priceUpdate.QtyRequested; } }
		public string insurerListPrice { get { return priceUpdate.insListPrice; } }
		public string draftItemId { get { return priceUpdate.draftItemID_fPK; } }
		public string draftId { get { return priceUpdate.draftID_fPK; } }
		/// <summary>
		/// Unlike the other packet fields, a null value is returned as is.
		/// </summary>
		public string lastQuotePackageStatusFlag { get { return jsonPacket["lastQuotePackageStatusFlag"]; } }
	}
}
