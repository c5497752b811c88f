/*
 * Shared values for the ECR message exchange: operation names as text, channel numbers, TLV tag
 * numbers for TLVContainerCs, report kinds, and status and response codes.
 */
using dalsalin;


namespace soldetec
{
    public class EcrConstantsCs
    {
        /// <summary>
        /// These are static fields rather than constants, so callers read them at run time instead
        /// of having the values copied into their own code.
        /// </summary>
        static public string TrxInfo = "INFO";
        static public string TrxSale = "SALE";
        static public string TrxSaleCash = "SALE_CASH";
        static public string TrxRefund = "REFUND";
        static public string TrxVoid = "VOID";
        static public string TrxSettle = "SETTLE";
        static public string TrxGetRecord = "GET_RECORD";
        static public string TrxReport = "REPORT";
        static public string TrxTest = "TEST";
        static public string TrxBalance = "BALANCE";
        static public string TrxPreauth = "PREAUTH";
        static public string TrxCompletion = "COMPLETION";
        static public string TrxPreauthVoid = "PREAUTH_VOID";
        static public string TrxCardVerification = "CARD_VERIFICATION";
        static public string TrxLogon = "LOGON";
        static public string TrxUpdate = "UPDATE";
        static public string TrxPing = "PING";

        /// <summary>
        /// Channel numbers run from 1 to 5 with no gaps.
        /// </summary>
        public const int TransactionChannel = 1;
        public const int IncomingChannel = 2;
        public const int CancelChannel = 3;
        public const int DialogChannel = 4;
        public const int PingChannel = 5;

        /// <summary>
        /// Tags are int here, but TLVContainerCs takes a UInt16 tag, so callers must cast. Every
        /// value fits; the largest is 0xb034, which is 45108.
        /// </summary>
        public const int TagOperation = 0xa000;
        public const int TagCrn = 0xa001;
        public const int TagAmount = 0xa002;
        public const int TagAdditionalAmount = 0xa00e;
        public const int TagCurrency = 0xa003;
        public const int TagResult = 0xa004;
        public const int TagResponseCode = 0xa00c;
        public const int TagCode = 0xa005;
        public const int TagValue = 0xa006;
        public const int TagMessage = 0xa007;
        public const int TagReceipt = 0xa008;
        /// <summary>
        /// The status and update tags sit in the 0xb000 range, and the rest in 0xa000.
        /// </summary>
        public const int TagStatus = 0xb00d;
        public const int TagIpUpdate = 0xb033;
        public const int TagPortUpdate = 0xb034;
        public const int TagCustomTlv = 0xa00d;
        public const int TagDialogResult = 0xa00b;
        public const int TagRrn = 0xa009;
        public const int TagCancel = 0xa00a;
        public const int TotalsReport = 1;
        public const int DetailedReport = 2;

        public const int StatusOk = 0;
        public const int StatusBusy = 1;
        public const int StatusInvalidMsg = 2;

        /// <summary>
        /// ResponseInProgress is 3 and ResponsePosBusy is 4, despite the order in which they are
        /// listed.
        /// </summary>
        public const int ResponseNoError = 0;
        public const int ResponseConnectionError = 1;
        public const int ResponseTimeout = 2;
        public const int ResponsePosBusy = 4;
        public const int ResponseInProgress = 3;
        public const int ResponseUnexpectedError = 5;
    }
}
