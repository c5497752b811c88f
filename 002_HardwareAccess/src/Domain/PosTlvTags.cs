namespace HardwareAccess.Domain
{
    /// <summary>
    /// Class that holds the constants for the different tags that are send ore recieved from the hosting app.
    /// </summary>
    public enum PosTlvTags
    {
        /// <summary>
        /// Tag numbers are the wire identifiers, so they must match the POS device exactly.
        /// </summary>
        RRN = 0xA009,
        ReceiptNumber = 0xB00E,
        AuthID = 0xB00F,
        TransactionDate = 0xB010,
        TransactionTime = 0xB011,
        MerchantID = 0xB01A,
        TransactionID = 0xB01B,
        ApplicationID = 0xB01E,
        STAN = 0xB026,
        IsContactless = 0xB032,

        DestinationIp=0xB033,
        DestinationPort=0xB034

    }
}
