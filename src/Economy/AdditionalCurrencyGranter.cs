namespace Economy
{
	/// <summary>
	/// Signs a real money purchase before it is recorded and sent to the server, so the server can
	/// tell that the purchase, and the currency it grants, was made by this client.
	/// </summary>
	public static class AdditionalCurrencyGranter
	{
		private static readonly string LOG_TAG = "AdditionalCurrencyGranter";

		/// <summary>
		/// Puts the HMAC of "transaction id---ISO 8601 date---sku" into the purchase's xdata under
		/// the signature key; the create request carries the xdata, and its transaction identifier,
		/// occurred at and sku fields are the texts the server rebuilds the receipt from. A purchase
		/// without xdata is left unsigned.
		/// </summary>
		public static void ApplySignature(RealMoneyPurchase purchase)
		{
			if (purchase.XData == null)
			{
				EconomyLog.w(LOG_TAG, "Purchase " + purchase.TransactionIdentifier + " has no xdata to sign.");
				return;
			}
			string receipt = purchase.TransactionIdentifier + "---" + DateUtils.DateToISO8601(purchase.Timestamp) + "---" + purchase.ItemSku;
			purchase.XData[StoreFrontConstants.SIGNATURE] = CryptoUtils.HmacForKeyAndData(EconomyConfiguration.GetInstance().ClientReceiptKey, receipt);
		}
	}
}
