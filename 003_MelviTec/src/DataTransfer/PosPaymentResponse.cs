/*
 * Carries the outcome of a card-terminal payment as a plain property bag, which the device
 * interface returns from both paying and reading a payment. Apart from the boolean Result, every
 * field is nullable or a string, so a value the terminal did not supply stays null instead of
 * becoming zero.
 */
namespace MelviTec.DataTransfer
{
    public class PosPaymentResponse
    {
        public bool Result { get; set; }
        public string Operation { get; set; }
        public long? CRN { get; set; }
        public decimal? Amount { get; set; }
        public int? Currency { get; set; }
        /// <summary>
        /// Only code in the same assembly can set the ISO currency code; other callers can only
        /// read it.
        /// </summary>
        public string CurrencyISO { get; internal set; }
        public string ResponseCode { get; set; }
        public int? Code { get; set; }
        public string Value { get; set; }
        public string Message { get; set; }
        public string Receipt { get; set; }
        public string RRN { get; set; }
        public string ReceiptNumber { get; set; }
        public System.DateTime? TransactionDate { get; set; }
        public string AuthID { get; set; }
        public string TransactionTime { get; set; }
        public string MerchantID { get; set; }
        public string TransactionID { get; set; }
        public string ApplicationID { get; set; }
        public string STAN { get; set; }
        public bool? IsContactless { get; set; }
        public string DestinationIp { get; set; }
        public string DestinationPort { get; set; }
    }
}
