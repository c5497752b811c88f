// Stand-in for the POS terminal itself (a device, absent here): it answers a request container
// with a response container computed from it. Compiled into the soldetec assembly.
using System;
using System.Threading;
using dalsalin;

namespace soldetec
{
    internal static unsafe class Terminal
    {
        /// <summary>Tag numbers of the terminal's extra fields (HardwareAccess.Domain.PosTlvTags).</summary>
        private const ushort TagReceiptNumber = 0xB00E, TagAuthId = 0xB00F, TagTransactionDate = 0xB010,
            TagTransactionTime = 0xB011, TagMerchantId = 0xB01A, TagTerminalId = 0xB01B,
            TagApplicationId = 0xB01E, TagStan = 0xB026, TagContactless = 0xB032;

        private const string MerchantId = "000000100200300", TerminalId = "STANDIN1", ApplicationId = "A0000000041010";

        private static int stan;

        /// <summary>Message of a transaction that cancel ended.</summary>
        internal const string Cancelled = "TRANZACTIE ANULATA";

        /// <summary>
        /// A SALE with a positive amount is approved; any other SALE is declined, and any other
        /// operation is refused as unsupported.
        /// </summary>
        public static void answer(TLVContainer* request, TLVContainer* response)
        {
            var operation = text(request, EcrConstantsCs.TagOperation);
            response->clear();
            add(response, EcrConstantsCs.TagOperation, operation);
            if (operation != EcrConstantsCs.TrxSale)
            {
                decline(response, "12", "OPERATIE NESUPORTATA");
                return;
            }

            var amount = request->getLong(EcrConstantsCs.TagAmount, 0);
            var currency = request->getLong(EcrConstantsCs.TagCurrency, 0);
            var crn = request->getLong(EcrConstantsCs.TagCrn, 0);
            response->add1(EcrConstantsCs.TagAmount, amount);
            response->add1(EcrConstantsCs.TagCurrency, currency);
            response->add1(EcrConstantsCs.TagCrn, crn);
            if (amount <= 0)
            {
                decline(response, "13", "SUMA INVALIDA");
                return;
            }

            var now = DateTime.Now;
            var number = Interlocked.Increment(ref stan);
            var rrn = now.ToString("yy") + now.DayOfYear.ToString("000") + now.ToString("HH") + number.ToString("00000");
            var authId = ((uint)HashCode.Combine(crn, amount, number) % 1000000).ToString("000000");
            response->add1(EcrConstantsCs.TagResult, 1);
            add(response, EcrConstantsCs.TagResponseCode, "00");
            add(response, EcrConstantsCs.TagMessage, "APROBAT");
            add(response, EcrConstantsCs.TagRrn, rrn);
            add(response, TagReceiptNumber, number.ToString("0000"));
            add(response, TagAuthId, authId);
            add(response, TagTransactionDate, now.ToString("yyMMddHHmmss"));
            add(response, TagTransactionTime, now.ToString("HHmmss"));
            add(response, TagMerchantId, MerchantId);
            add(response, TagTerminalId, TerminalId);
            add(response, TagApplicationId, ApplicationId);
            add(response, TagStan, number.ToString("000000"));
            response->add1(TagContactless, 1);
            add(response, EcrConstantsCs.TagReceipt,
                $"TID {TerminalId} MID {MerchantId}\nVANZARE {amount / 100}.{amount % 100:00} ({currency})\n" +
                $"DATA {now:dd.MM.yyyy HH:mm:ss}\nRRN {rrn} AUTH {authId}\nAPROBAT");
        }

        /// <summary>Response of a transaction that cancel ended before the terminal answered.</summary>
        public static void cancelled(TLVContainer* request, TLVContainer* response)
        {
            response->clear();
            add(response, EcrConstantsCs.TagOperation, text(request, EcrConstantsCs.TagOperation));
            response->add1(EcrConstantsCs.TagCrn, request->getLong(EcrConstantsCs.TagCrn, 0));
            decline(response, "17", Cancelled);
        }

        private static void decline(TLVContainer* response, string code, string message)
        {
            response->add1(EcrConstantsCs.TagResult, 0);
            add(response, EcrConstantsCs.TagResponseCode, code);
            add(response, EcrConstantsCs.TagMessage, message);
        }

        private static string text(TLVContainer* container, ushort tag)
        {
            var value = container->getString(tag);
            return value == null ? null : new string(value);
        }

        private static void add(TLVContainer* container, ushort tag, string value)
        {
            var copy = Native.copy(value);
            container->add1(tag, copy);
            Native.deleteArray(copy);
        }
    }
}
