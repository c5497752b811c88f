/*
 * Declares the hardware operations that callers drive: opening and closing the scanner and deposit
 * doors, scanning documents, identity cards and signatures, card payments, printing a PDF stream,
 * resetting mechanics, and proximity sensing. Most calls are asynchronous and accept a
 * CancellationToken, while ReadPayment runs synchronously but still takes one. Proximity status
 * can be polled directly or pushed through the status event between timer start and stop.
 */
using HardwareAccess.Domain;
using HardwareAccess.Services;
using System;
using System.Threading.Tasks;
using System.IO;
using System.Threading;
using MelviTec.DataTransfer;

namespace MelviTec
{
    public interface IMelviTec
    {
        Task OpenScannerDoor(CancellationToken token);
        Task CloseScannerDoor(CancellationToken token);
        Task<FileScan[]> ScanDocument(CancellationToken token);
        Task<FileScan> ScanIdentityCard(CancellationToken token);
        Task<PosPaymentResponse> PayWithPos(decimal amount, string voucherNumber, uint currencyCode, CancellationToken token);
        PosPaymentResponse ReadPayment(string voucherNumber, CancellationToken token);
        Task<FileScan> ReadSignature(CancellationToken token);
        Task OpenDepositDoor(CancellationToken token);
        Task CloseDepositDoor(CancellationToken token);
        Task ResetMechanics(CancellationToken token);
        Task PrintDocument(Stream pdfContent, CancellationToken token);
        Task PrintAndDeposit(Stream pdfContent, CancellationToken token);
        void StartProximityTimer();
        void StopProximityTimer();
        int MeasureDocumentDepthMm();
        /// <summary>
        /// The nullable result means callers must handle null as well as true and false.
        /// </summary>
        bool? CheckProximityPresence();
        /// <summary>
        /// Leaving out the delay gives default(TimeSpan), which is zero.
        /// </summary>
        Task SendMotorWithDelay(int motorIndex, MotorDestinations destination, TimeSpan delay = default);
        event Action<bool> ProximityStatusUpdate;
    }
}
