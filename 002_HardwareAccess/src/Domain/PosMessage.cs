namespace HardwareAccess.Domain
{
    /// <summary>
    /// Class that is used to aggregates data that is transfered to the Pos device.
    /// </summary>
    public class PosMessage
    {
        public string VoucherNumber { get; set; }
        public bool Result { get; set; }
        public string Operation { get; set; }
        /// <summary>
        /// Optional numeric fields stay null when the message does not carry them.
        /// </summary>
        public long? CRN { get; set; }
        public long? Amount { get; set; }
        public int? Currency { get; set; }
        public string ResponseCode { get; set; }
        public int? Code { get; set; }

        public string Value { get; set; }
        public string Message { get; set; }
        public string Receipt { get; set; }
        public string CurrencyISO { get; set; }
        public PosTagListValues TlvObject { get; set; }
    }

    /// <summary>
    /// Values read from the tagged fields of a POS reply; each property matches a PosTlvTags entry.
    /// </summary>
    public class PosTagListValues
    {
        public string RRN { get; set; }
        /// <summary>
        /// The RECEIPT number (on MC cards can contain AUTH.Code, too).
        /// </summary>
        public string ReceiptNumber { get; set; }
        /// <summary>
        /// The AUTH Code
        /// </summary>
        public string AuthID { get; set; }
        /// <summary>
        /// Transaction date and time yyMMddHHmmss
        /// </summary>
        public string TransactionDate { get; set; }
        /// <summary>
        /// Transaction time
        /// </summary>
        public string TransactionTime { get; set; }
        /// <summary>
        /// The MID
        /// </summary>
        public string MerchantID { get; set; }
        /// <summary>
        /// The TID
        /// </summary>
        public string TransactionID { get; set; }
        /// <summary>
        /// The AID of Card
        /// </summary>
        public string ApplicationID { get; set; }
        /// <summary>
        /// The STAN , also used as CRN
        /// </summary>
        public string STAN { get; set; }
        /// <summary>
        /// Null when the reply has no contactless tag.
        /// </summary>
        public bool? IsContactless { get; set; }
        public string  DestinationIp { get; set; }
        public string DestinationPort { get; set; }
    }
}
