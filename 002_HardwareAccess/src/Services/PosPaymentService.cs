/*
 * Runs a single card sale on the POS terminal through the soldetec wrapper and hands the answer
 * back as a Task. Pay builds the native config, the callbacks and a TLV request, then starts the
 * module. The terminal's answer, a disconnect or an internal error each complete one shared
 * TaskCompletionSource, and whichever arrives first decides the outcome. ToPosMessage copies the
 * TLV reply into a PosMessage, and DateAndTimeToDateTime reads that message's date fields.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using HardwareAccess.Helpers;
using Microsoft.Extensions.Logging;
using soldetec;

namespace HardwareAccess.Services
{
    /// <summary>
    /// Service used to take payments with the POS terminal on the port named by HardwareConfiguration.PosCom.
    /// </summary>
    public class PosPaymentService
    {
        private readonly HardwareConfiguration _config;
        private readonly ILogger<PosPaymentService> _logger;

        public PosPaymentService(HardwareConfiguration config, ILogger<PosPaymentService> logger)
        {
            _config = config;
            _logger = logger;
        }

        /// <summary>
        /// Runs one SALE on the terminal and returns what the terminal answered. A declined payment
        /// comes back with Result false; a time-out, a disconnect or a terminal error throws.
        /// </summary>
        /// <param name="amount">The amount in minor units.</param>
        /// <param name="crn">The number that identifies the transaction.</param>
        /// <param name="currency">The ISO 4217 currency code.</param>
        public async Task<PosMessage> Pay(long amount, long crn, uint currency)
        {
            // RunContinuationsAsynchronously keeps the code after Pay's await from running inline
            // on the thread that calls TrySetResult or TrySetException from a native callback.
            var answer = new TaskCompletionSource<PosMessage>(TaskCreationOptions.RunContinuationsAsynchronously);

            // All five using declarations are disposed in reverse order when Pay returns or
            // throws: module, request, callback, disconnect, then config. The module therefore
            // goes before the objects it was given.
            using var config = new PSECRConfigCs(1, _config.PosCom);
            // TrySetException does nothing once the answer is set, so a connection drop after the
            // answer leaves that answer in place.
            using var disconnect = new DisconnectCallbackImpl(() =>
                answer.TrySetException(new HardwareAccessException("The connection to the POS terminal was lost.")));
            using var callback = new PaymentCallback(answer, _logger);
            using var request = new TLVContainerCs();
            request.add((ushort)EcrConstantsCs.TagOperation, EcrConstantsCs.TrxSale);
            // The amount is in minor units, so 12.50 in a two-decimal currency goes in as 1250.
            request.add((ushort)EcrConstantsCs.TagAmount, amount);
            request.add((ushort)EcrConstantsCs.TagCurrency, currency);
            request.add((ushort)EcrConstantsCs.TagCrn, crn);

            using var module = new PosModuleCs(config);
            // The callback is set before start, so a drop during the transaction reaches the
            // waiting task.
            module.setDisconnectCallback(disconnect);

            _logger.LogInformation($"POS payment of {amount} ({currency}), CRN {crn}.");
            var started = module.start(request, callback);
            // Any code other than ResponseNoError throws here before any wait starts. The using
            // declarations still release everything.
            if (started != EcrConstantsCs.ResponseNoError)
                throw new HardwareAccessException($"The POS terminal could not start the payment (error {started}).");

            // WhenAny returns the task that finishes first. If the delay wins, the answer is
            // abandoned even if it arrives later.
            if (await Task.WhenAny(answer.Task, Task.Delay(_config.PosTimeout)) != answer.Task)
            {
                // The module is asked to end the running transaction before the time-out is
                // reported.
                module.cancel();
                throw new HardwareAccessException("The POS terminal did not answer in time. The payment was cancelled.");
            }

            // Returns the terminal's message, including a declined one with Result false. It
            // rethrows the exception set by a disconnect or by onInternalError.
            return await answer.Task;
        }

        /// <summary>
        /// The transaction's date and time (yyMMddHHmmss, or yyMMdd with the time apart), null when
        /// the message carries none.
        /// </summary>
        public static DateTime? DateAndTimeToDateTime(PosMessage message)
        {
            var date = message?.TlvObject?.TransactionDate;
            var time = message?.TlvObject?.TransactionTime;
            // A 6-character date and a 6-character time make the 12 characters that yyMMddHHmmss
            // needs. A 6-character date with no time fails the parse and gives null, while a
            // 12-character date parses on its own.
            if (date?.Length == 6 && time?.Length == 6)
                date += time;

            // TryParseExact returns false for a null string, so a message without a date gives
            // null instead of throwing.
            if (DateTime.TryParseExact(date, "yyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
                return result;
            return null;
        }

        private static PosMessage ToPosMessage(TLVContainerCs response)
        {
            // A null from getString is taken to mean the tag is absent and gives null. Otherwise
            // the value is read again as a number.
            long? Number(int tag) => response.getString((ushort)tag) is null ? null : response.getLong((ushort)tag);
            string Text(PosTlvTags tag) => response.getString((ushort)tag);

            // A nonzero value gives true, zero gives false, and an absent tag gives null.
            var contactless = Number((int)PosTlvTags.IsContactless);
            // Only a result value of exactly 1 counts as approved; any other value gives Result
            // false.
            return new PosMessage
            {
                Operation = response.getString((ushort)EcrConstantsCs.TagOperation),
                Result = response.getLong((ushort)EcrConstantsCs.TagResult) == 1,
                CRN = Number(EcrConstantsCs.TagCrn),
                Amount = Number(EcrConstantsCs.TagAmount),
                Currency = (int?)Number(EcrConstantsCs.TagCurrency),
                ResponseCode = response.getString((ushort)EcrConstantsCs.TagResponseCode),
                Code = (int?)Number(EcrConstantsCs.TagCode),
                Value = response.getString((ushort)EcrConstantsCs.TagValue),
                Message = response.getString((ushort)EcrConstantsCs.TagMessage),
                Receipt = response.getString((ushort)EcrConstantsCs.TagReceipt),
                TlvObject = new PosTagListValues
                {
                    RRN = Text(PosTlvTags.RRN),
                    ReceiptNumber = Text(PosTlvTags.ReceiptNumber),
                    AuthID = Text(PosTlvTags.AuthID),
                    TransactionDate = Text(PosTlvTags.TransactionDate),
                    TransactionTime = Text(PosTlvTags.TransactionTime),
                    MerchantID = Text(PosTlvTags.MerchantID),
                    TransactionID = Text(PosTlvTags.TransactionID),
                    ApplicationID = Text(PosTlvTags.ApplicationID),
                    STAN = Text(PosTlvTags.STAN),
                    IsContactless = contactless is null ? null : contactless != 0,
                    DestinationIp = Text(PosTlvTags.DestinationIp),
                    DestinationPort = Text(PosTlvTags.DestinationPort)
                }
            };
        }

        /// <summary>
        /// Hands the terminal's answer, or its internal error, to the waiting payment.
        /// </summary>
        private class PaymentCallback : ResponseCallbackCs
        {
            /// <summary>
            /// This is the same completion source that Pay awaits, so the first of the three
            /// callbacks to fire settles the payment.
            /// </summary>
            private readonly TaskCompletionSource<PosMessage> _answer;
            private readonly ILogger _logger;

            public PaymentCallback(TaskCompletionSource<PosMessage> answer, ILogger logger)
            {
                _answer = answer;
                _logger = logger;
            }

            public override void onComplete(TLVContainerCs response)
            {
                // The callback disposes the response after converting it. ToPosMessage has read
                // every field into the message by then.
                using (response)
                {
                    var message = ToPosMessage(response);
                    _logger.LogInformation($"POS answer: {message.Operation} result {message.Result} code {message.ResponseCode} {message.Message}.");
                    // This is ignored when a disconnect or internal error already completed the
                    // payment.
                    _answer.TrySetResult(message);
                }
            }

            public override void onTimerUpdate(int timeout)
            {
                // Only logs; the time left does not change the time-out that Pay enforces.
                _logger.LogDebug($"POS transaction running, {timeout} ms left.");
            }

            public override void onInternalError(int resultType, string message)
            {
                // Fails the waiting payment, and Pay rethrows this when it awaits the answer.
                _answer.TrySetException(new HardwareAccessException($"The POS terminal reported an error ({resultType}): {message}"));
            }
        }
    }
}
