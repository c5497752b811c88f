/*
 * Drives the device's hardware behind IMelviTec: a microcontroller with five motors, a stapler and
 * paper, presence and depth sensors, plus a scanner, a signature pad, a POS payment terminal and a
 * laser printer. Most public operations run through LogLockAndExecute, which rejects a call
 * outright while another is still running. ReadPayment, MeasureDocumentDepthMm, InitBoard and the
 * proximity methods bypass that guard. InitBoard must complete first, because SendMotorWithDelay
 * throws until the board is marked initialised. Mechanical sequences chain motor moves with fixed
 * waits and paper-sensor checks, and throw HardwareOperationException when a check fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using HardwareAccess.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using O2S.Components.PDFView4NET;
using O2S.Components.PDFView4NET.Printing;
using MelviTec.DataTransfer;
using MelviTec.Services;

namespace MelviTec
{
    internal class MelviTecProduction : IMelviTec
    {
        /// <summary>
        /// Default wait after each motor command in SendMotorWithDelay and after the first motor
        /// move in InitBoard, so every motor step below takes at least two seconds.
        /// </summary>
        private static readonly TimeSpan DelayBetweenCommands = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Process-wide flag set by the first constructor call; constructing a second instance in
        /// the same process throws, so the type has to be registered as a singleton.
        /// </summary>
        private static bool SingletonCreated = false;

        /// <summary>
        /// Passed as SerialNumber to every PDFDocument that InternalPrintLaser loads.
        /// </summary>
        private const string PdfDocumentLicense = "YOUR-PDFVIEW4NET-LICENSE-KEY";

        private readonly DeviceConfiguration _deviceConfig;
        private readonly MicroControllerService _microController;
        private readonly PosPaymentService _paymentService;
        private readonly ScannerService _scannerService;
        private readonly ApplicationPaths _appPaths;
        private readonly ILogger<MelviTecProduction> _logger;
        private readonly SignaturePadService _signatureService;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Number of presence sensors, taken from the array length of a default
        /// MicroControllerStatus; CheckProximityPresence sizes its copy of the readings with it.
        /// </summary>
        private readonly int _presenceSensorCount = new MicroControllerStatus().PresenceSensors.Length;
        /// <summary>
        /// Guards only the check-and-set of _isBusy in LogLockAndExecute; it is released before the
        /// operation itself runs.
        /// </summary>
        private readonly Mutex _operationLock = new Mutex();

        /// <summary>
        /// Set by InitBoard after the board is initialised; SendMotorWithDelay throws while it is
        /// false.
        /// </summary>
        private bool _isBoardInitialized = false;
        /// <summary>
        /// Debounce state for CheckProximityPresence: how many consecutive readings matched
        /// _proximityCheckValue, the last presence state seen, which starts as false.
        /// </summary>
        private int _proximityCheckCount = 0;
        private bool _proximityCheckValue = false;
        /// <summary>
        /// True while an operation started through LogLockAndExecute is running; cleared in its
        /// finally block whether the operation succeeded or failed.
        /// </summary>
        private bool _isBusy = false;

        private readonly Timer _proximityTimer;

        public MelviTecProduction(DeviceConfiguration deviceConfig,
                                     SignaturePadService signatureService,
                                     IServiceProvider serviceProvider,
                                     MicroControllerService microControllerService,
                                     PosPaymentService paymentService,
                                     ScannerService scannerService,
                                     ApplicationPaths appPaths,
                                     ILogger<MelviTecProduction> logger)
        {
            // Locking on the type makes the test-and-set of the static flag atomic if two
            // instances are constructed concurrently.
            lock (typeof(MelviTecProduction))
            {
                if (SingletonCreated)
                    throw new ApplicationException("Service implementing IMelviTec must be singleton.");

                SingletonCreated = true;
            }

            _deviceConfig = deviceConfig;
            _microController = microControllerService;
            _paymentService = paymentService;
            _scannerService = scannerService;
            _appPaths = appPaths;
            _logger = logger;
            _signatureService = signatureService;
            _serviceProvider = serviceProvider;

            // Makes the legacy code-page encodings available to Encoding.GetEncoding for the whole
            // process.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // The callback-only Timer constructor leaves the timer stopped until
            // StartProximityTimer calls Change.
            _proximityTimer = new Timer(state => CheckProximityPresence());
        }

        public Task OpenScannerDoor(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                // The scanner door uses only motor 0: MarkTwo opens it here, MarkOne closes it in
                // CloseScannerDoor.
                await SendMotorWithDelay(0, MotorDestinations.MarkTwo);
            });
        }

        public Task CloseScannerDoor(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                await SendMotorWithDelay(0, MotorDestinations.MarkOne);

                // All five motors and the stapler are powered off in the same order used by
                // InitBoard, CloseDepositDoor and ResetMechanics.
                _microController.PowerMotor(0, 0);
                _microController.PowerMotor(1, 0);
                _microController.PowerStapler(false);
                _microController.PowerMotor(2, 0);
                _microController.PowerMotor(3, 0);
                _microController.PowerMotor(4, 0);
            });
        }

        public Task<FileScan[]> ScanDocument(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                return await _scannerService.ScanFromDeviceAsync();
            });
        }

        public Task<FileScan> ScanIdentityCard(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                // Only the first scanned file is returned; First throws if the scanner returns
                // none.
                return (await _scannerService.ScanFromDeviceAsync(Scanner.ScanType.IdentityCard)).First();
            });
        }

        public Task<PosPaymentResponse> PayWithPos(decimal decimalAmount, string voucherNumber, uint currencyCode, CancellationToken token)
        {
            // Converts to the smallest currency unit by truncation: 12.345 becomes 1234.5 and then
            // 1234, which reads back below as 12.34.
            long amount = (long)(decimalAmount * 100);

            return LogLockAndExecute(token, async logger =>
            {
                var posMsg = await _paymentService.Pay(amount, DateTime.Now.Ticks, currencyCode);
                posMsg.VoucherNumber = voucherNumber;
                posMsg.Currency = 946;
                posMsg.CurrencyISO = "RON";
                // Save keeps a unique index on VoucherNumber, so paying twice with the same
                // voucher number makes Save throw HardwareAccessException.
                LiteDbService.Save(posMsg);
                // The response is built from the record read back by voucher number; only the
                // transaction date comes from posMsg directly.
                var posResponse = LiteDbService.Get(posMsg.VoucherNumber);

                return (new PosPaymentResponse
                {
                    Result = posResponse.Result,
                    RRN = posResponse.TlvObject?.RRN,
                    IsContactless = posResponse.TlvObject?.IsContactless,
                    ReceiptNumber = posResponse.Receipt,
                    Operation = posResponse.Operation,
                    Amount = (decimal)posResponse.Amount!.Value / 100,
                    CRN = posResponse.CRN,
                    Message = posResponse.Message,
                    TransactionDate = PosPaymentService.DateAndTimeToDateTime(posMsg),
                    Currency = posResponse.Currency,
                    CurrencyISO = posResponse.CurrencyISO
                });
            });
        }

        /// <summary>
        /// Reads a stored payment without taking the operation lock, so it can run during a
        /// hardware operation; for an unknown voucher Get returns null and the field reads below
        /// throw.
        /// </summary>
        public PosPaymentResponse ReadPayment(string voucherNumber, CancellationToken token)
        {
            var posResponse = LiteDbService.Get(voucherNumber);

            return (new PosPaymentResponse
            {
                Result = posResponse.Result,
                RRN = posResponse.TlvObject?.RRN,
                IsContactless = posResponse.TlvObject?.IsContactless,
                ReceiptNumber = posResponse.Receipt,
                Operation = posResponse.Operation,
                Amount = (decimal)posResponse.Amount!.Value / 100,
                CRN = posResponse.CRN,
                Message = posResponse.Message,
                TransactionDate = PosPaymentService.DateAndTimeToDateTime(posResponse),
                Currency = posResponse.Currency,
                CurrencyISO = posResponse.CurrencyISO
            });
        }

        public Task<FileScan> ReadSignature(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                // The event releases the waiting task; it is disposed when the handler returns,
                // after the event handler has been detached.
                using var waitForSignature = new ManualResetEvent(false);
                FileScan fileScan = null;

                // Attached for this call only and removed once it ends, signed or cancelled.
                EventHandler<FinishSigningEventArgs> onFinishSigning = (sender, args) =>
                {
                    // Runs on whatever thread the pad raises the event on; the file is read there
                    // before the waiting task is released.
                    fileScan = new FileScan { FileName = new FileInfo(args.FilePath).Name, Content = File.ReadAllBytes(args.FilePath) };
                    waitForSignature.Set();
                };
                _signatureService.FinishSigningEvent += onFinishSigning;

                try
                {
                    _signatureService.ActivatePadScreen();

                    // The blocking wait runs on a pool thread so the caller is not blocked while
                    // the user signs.
                    await Task.Run(() =>
                    {
                        // Waits until the pad raises FinishSigningEvent or the token is cancelled.
                        return WaitHandle.WaitAny(new[] { waitForSignature, token.WaitHandle });
                    });
                }
                finally { _signatureService.FinishSigningEvent -= onFinishSigning; }

                // Cancellation wins even if signing finished at the same moment; otherwise the
                // captured file is returned.
                token.ThrowIfCancellationRequested();
                return fileScan;
            });
        }

        /// <summary>
        /// Not guarded by LogLockAndExecute; it must finish before any motor operation, and its
        /// fixed waits alone add up to about 13 seconds.
        /// </summary>
        public async Task InitBoard()
        {
            _microController.InitSerial();
            _microController.ResetBoard();
            // Waits for the board to finish restarting before any command is sent.
            await Task.Delay(6000);

            // WORKAROUND for the board to respond on the first command after a reset.
            try { _microController.Dummy(); } catch { }
            await Task.Delay(100);
            try { _microController.Dummy(); } catch { }
            await Task.Delay(100);

            // Must run before the motor commands below; SendMotorWithDelay refuses to run until
            // _isBoardInitialized is set, so it is set once the board is initialised.
            _microController.InitBoard();
            _isBoardInitialized = true;

            // Set initial states
            _microController.SendMotorTo(1, MotorDestinations.MarkOne);
            // Motor 1 is sent directly rather than through SendMotorWithDelay, followed by the
            // same default wait.
            await Task.Delay(DelayBetweenCommands);

            _microController.PowerMotor(0, 0);
            _microController.PowerMotor(1, 0);
            _microController.PowerStapler(false);
            _microController.PowerMotor(2, 0);
            _microController.PowerMotor(3, 0);
            _microController.PowerMotor(4, 0);

            // Motors 3 and 4 get an extra half second on top of the two-second default, as in
            // OpenDepositDoor and PrintAndDeposit.
            await SendMotorWithDelay(3, MotorDestinations.MarkOne);
            await Task.Delay(500);

            await SendMotorWithDelay(4, MotorDestinations.MarkOne);
            await Task.Delay(500);
        }

        public Task OpenDepositDoor(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                await SendMotorWithDelay(2, MotorDestinations.MarkOne);


                // Sensors 1, 2 and 3 are read once motor 2 is at MarkOne; paper on any of them
                // aborts before motors 3 and 4 move.
                var microStatus = _microController.QueryStatus();

                if (microStatus.PaperSensors[2] != 0 || microStatus.PaperSensors[1] != 0 || microStatus.PaperSensors[3] != 0)
                    throw new HardwareOperationException("Nu se poate incepe procesul.Verificati cuva!");

                await SendMotorWithDelay(3, MotorDestinations.MarkOne);

                await Task.Delay(500);

                await SendMotorWithDelay(4, MotorDestinations.MarkOne);

                await Task.Delay(500);

                // With the tray clear, motor 2 goes to MarkThree and motor 1 to MarkTwo, the same
                // end positions PrintDocument reaches after a successful print.
                await SendMotorWithDelay(2, MotorDestinations.MarkThree);

                await SendMotorWithDelay(1, MotorDestinations.MarkTwo);
            });
        }

        public Task CloseDepositDoor(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                await SendMotorWithDelay(1, MotorDestinations.MarkOne);

                _microController.PowerMotor(0, 0);
                _microController.PowerMotor(1, 0);
                _microController.PowerStapler(false);
                _microController.PowerMotor(2, 0);
                _microController.PowerMotor(3, 0);
                _microController.PowerMotor(4, 0);
            });
        }

        public Task ResetMechanics(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                await SendMotorWithDelay(1, MotorDestinations.MarkOne);
                await SendMotorWithDelay(2, MotorDestinations.MarkOne);
                MicroControllerStatus status = _microController.QueryStatus();


                // If QueryStatus returns null every comparison is false, so motors 3 and 4 stay
                // put and only the power-off runs; motor 3 is homed only when sensors 1 and 2 are
                // both clear, motor 4 only when sensor 3 is clear.
                if (status?.PaperSensors[1] == 0)
                {
                    if (status?.PaperSensors[2] == 0)
                        await SendMotorWithDelay(3, MotorDestinations.MarkOne);
                }
                if (status?.PaperSensors[3] == 0)
                    await SendMotorWithDelay(4, MotorDestinations.MarkOne);

                _microController.PowerMotor(0, 0);
                _microController.PowerMotor(1, 0);
                _microController.PowerStapler(false);
                _microController.PowerMotor(2, 0);
                _microController.PowerMotor(3, 0);
                _microController.PowerMotor(4, 0);
            });
        }

        /// <summary>
        /// Powers one motor off; indexes outside 0 to 4 throw before anything is sent.
        /// </summary>
        private Task ResetMotor(int index)
        {
            if (index < 0 || index > 4) throw new HardwareOperationException("Index must be between 0 and 4.");

            _microController.PowerMotor(index, 0);

            return Task.CompletedTask;
        }

        #region printing laser

        /// <summary>
        /// Prints into the empty tray: motor 2 is homed and sensors 1 and 2 must be clear, then
        /// motors 3 and 1 return to MarkOne whatever the print outcome, and only a successful
        /// status moves the paper on.
        /// </summary>
        public Task PrintDocument(Stream pdfContent, CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                logger.LogInformation("Start motor");

                await SendMotorWithDelay(2, MotorDestinations.MarkOne);

                // Uses the QueryStatus overload that takes an argument, unlike the other status
                // reads; a null status is treated like an occupied tray.
                var status = _microController.QueryStatus(2);

                if (status is null || status.PaperSensors[2] != 0 || status.PaperSensors[1] != 0)
                    throw new HardwareOperationException("Cuva nu este goala!");

                // print & move
                var printerStatus = InternalPrintLaser(pdfContent, logger, token);
                logger.LogInformation("Exited status after method: " + printerStatus);

                // These moves happen before the print status is checked; an exception thrown by
                // InternalPrintLaser skips them.
                await SendMotorWithDelay(3, MotorDestinations.MarkOne);
                await SendMotorWithDelay(1, MotorDestinations.MarkOne);

                logger.LogInformation("Print status after method: " + printerStatus);
                

                if (printerStatus == PrintStatus.Success)
                {
                    // Pause before motor 2 goes to MarkTwo and then MarkThree, and motor 1 to
                    // MarkTwo.
                    await Task.Delay(1500);

                    await SendMotorWithDelay(2, MotorDestinations.MarkTwo);
                    await SendMotorWithDelay(2, MotorDestinations.MarkThree);
                    await SendMotorWithDelay(1, MotorDestinations.MarkTwo);
                }
                else throw new HardwareOperationException("Failed to print " + printerStatus);
            });
        }

        /// <summary>
        /// Only cancellation is caught here: motors 2, 1, 3 and 4 go back to rest positions and the
        /// caller receives HardwareOperationException instead of OperationCanceledException. Any
        /// other failure from InternalPrintAndDeposit propagates without these moves.
        /// </summary>
        public Task PrintAndDeposit(Stream pdfContent, CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                try
                {
                    await InternalPrintAndDeposit(pdfContent, logger, token);

                    // After a full print-and-staple run, motors 3 and 4 are homed with an extra
                    // half second each.
                    await SendMotorWithDelay(3, MotorDestinations.MarkOne);
                    await Task.Delay(500);

                    await SendMotorWithDelay(4, MotorDestinations.MarkOne);
                    await Task.Delay(500);
                }
                catch (OperationCanceledException)
                {
                    await SendMotorWithDelay(2, MotorDestinations.MarkThree);
                    await Task.Delay(500);

                    await SendMotorWithDelay(1, MotorDestinations.MarkOne);
                    await Task.Delay(500);

                    await SendMotorWithDelay(3, MotorDestinations.MarkOne);
                    await Task.Delay(500);

                    await SendMotorWithDelay(4, MotorDestinations.MarkOne);
                    await Task.Delay(500);

                    throw new HardwareOperationException("Procesul a fost anulat!");
                }
            });
        }

        /// <summary>
        /// Needs paper already deposited on sensor 2, otherwise it throws without moving anything.
        /// The token is checked only at four points; once motor 3 reaches MarkTwo it is not checked
        /// again.
        /// </summary>
        private async Task InternalPrintAndDeposit(Stream pdfContent, ILogger logger, CancellationToken token)
        {
            var status = _microController.QueryStatus();
            logger.LogDebug($"Inainte de verificare foi depuse {status?.PaperSensors[2]}");

            if (status is not null && status.PaperSensors[2] != 0)
            {
                token.ThrowIfCancellationRequested();

                await SendMotorWithDelay(1, MotorDestinations.MarkOne);

                // get current page count
                var initialPageCounter = status.PageCounter;

                // The page counter used by the wait loop below comes from the status read at the
                // start, before any motor moved.
                await SendMotorWithDelay(2, MotorDestinations.MarkOne);

                token.ThrowIfCancellationRequested();

                // print & move
                var printerStatus = InternalPrintLaser(pdfContent, logger, token);

                token.ThrowIfCancellationRequested();

                // wait until page is counted.
                for (int i = 0; i < 15; ++i)
                {
                    // Polls up to 15 times, two seconds apart (about 30 seconds), for the page
                    // counter to pass its starting value, then allows one more second; if it never
                    // does, the print status is checked anyway.
                    var countCheckStatus = _microController.QueryStatus();
                    if (countCheckStatus is not null && countCheckStatus.PageCounter > initialPageCounter)
                    {
                        await Task.Delay(1000);
                        break;
                    }
                    await Task.Delay(2000);
                }

                if (printerStatus == PrintStatus.Success)
                {
                    await SendMotorWithDelay(3, MotorDestinations.MarkTwo);
                    token.ThrowIfCancellationRequested();

                    // i is declared outside the loop so the check after it can tell a break from
                    // ten failed attempts.
                    int i;
                    for (i = 0; i < 10; ++i)
                    {
                        // Each attempt pushes the pages with motor 2 and succeeds when sensor 2 is
                        // clear and sensor 3 sees paper; motor 4 is then homed and the loop exits.
                        await SendMotorWithDelay(2, MotorDestinations.MarkTwo);
                        await Task.Delay(1000);

                        var st = _microController.QueryStatus();
                        logger.LogDebug($"In bucla de la capsator {st?.PaperSensors[2]} {st?.PaperSensors[3]}");

                        if (st is not null && st.PaperSensors[2] == 0 && st.PaperSensors[3] != 0)
                        {
                            logger.LogDebug("In bucla de la capsator OK");
                            await SendMotorWithDelay(4, MotorDestinations.MarkOne);
                            await Task.Delay(1000);
                            break;
                        }

                        // On failure motor 2 is pulled back and motor 4 jogged to MarkThree and
                        // back before retrying; a failed attempt takes about 11 seconds, so ten
                        // take close to two minutes.
                        await SendMotorWithDelay(2, MotorDestinations.MarkOne);
                        await Task.Delay(1000);

                        await SendMotorWithDelay(4, MotorDestinations.MarkThree); 
                        await Task.Delay(500);
                        await SendMotorWithDelay(4, MotorDestinations.MarkOne);
                        await Task.Delay(500);
                    }

                    if (i >= 10)
                        throw new HardwareOperationException("Nu toate foile au ajust la capsator!");

                    // The stapler runs for 3.5 seconds before motor 4 moves to MarkTwo.
                    _microController.PowerStapler(true);
                    await Task.Delay(3500);

                    await SendMotorWithDelay(4, MotorDestinations.MarkTwo);

                    // A true result from WaitForPaperStatusChange on sensor 3 powers the stapler
                    // and motors 2 to 4 off; false means the pages are treated as stuck.
                    if (await _microController.WaitForPaperStatusChange(3, false))
                    {
                        _microController.PowerStapler(false);
                        _microController.PowerMotor(2, 0);
                        _microController.PowerMotor(3, 0);
                        _microController.PowerMotor(4, 0);
                    }
                    else throw new HardwareOperationException("Foile sunt blocate la capsator!");
                }
                else throw new HardwareOperationException("Failed to print " + printerStatus);
            }
            else throw new HardwareOperationException("Nu s-a depus niciun document!");
        }

        /// <summary>
        /// Loads the PDF, prints it to the configured laser printer on a dedicated thread and
        /// returns the print-queue status string; the calling thread blocks until printing ends,
        /// and a printing failure is rethrown as HardwareOperationException.
        /// </summary>
        private string InternalPrintLaser(Stream pdfContent, ILogger logger, CancellationToken token)
        {
            var document = new PDFDocument
            {
                SerialNumber = PdfDocumentLicense,
                PrerenderDocumentPages = false,
                IncrementalLoad = false
            };

            document.Load(pdfContent);

            // Both locals are written by the worker thread and read only after Join, which makes
            // those writes visible here; printStatus stays empty if printing threw.
            Exception exception = null;
            var printStatus = "";

            // Printing runs on its own thread, an STA one where the platform has apartments (Windows'
            // print APIs need one; elsewhere TrySetApartmentState declines); Join keeps the call
            // synchronous.
            var thread = new Thread(() =>
            {
                try
                {
                    var printQueue = new PrintQueue(new PrintServer(), _deviceConfig.LaserPrinterName);
                    document.Print(new PDFPrintSettings(printQueue));
                    logger.LogInformation("Print status before in thread: " + printStatus);
                    printStatus = PrintStatus.GetPrintQueueStatus(printQueue, logger);
                    logger.LogInformation("Print status in thread: " + printStatus);
                }
                catch (Exception e)
                {
                    logger.LogWarning(e, "Printing exception!");
                    exception = e;
                }
            });

            thread.TrySetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive if it shuts down while a print
            // is still running.
            thread.IsBackground = true;
            thread.Start();
            thread.Join();

            logger.LogInformation("Print status after thread: " + printStatus);

            if (exception is not null)
            {
                throw new HardwareOperationException("Printing exception!", exception);
            }

            return printStatus;
        }
        #endregion

        public event Action<bool> ProximityStatusUpdate;

        public void StartProximityTimer()
        {
            // The first check runs immediately, then repeats every ProximityCheckInterval on a
            // thread-pool thread.
            _proximityTimer.Change(TimeSpan.Zero, _deviceConfig.ProximityCheckInterval);
        }

        public void StopProximityTimer()
        {
            // Timeout.Infinite stops the timer without disposing it, so it can be restarted.
            _proximityTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Averages three depth readings with integer division, so 10, 11 and 11 give 32 / 3 = 10;
        /// it takes no operation lock.
        /// </summary>
        public int MeasureDocumentDepthMm()
        {
            var sum = 0;
            for (int i = 0; i < 3; ++i)
                sum += _microController.QueryStatus().DepthSensorMm;
            return sum / 3;
        }

        /// <summary>
        /// Returns the presence state once the same state has been read ProximityMinimumChecks
        /// times in a row, otherwise null, and raises the event on that check and every further
        /// matching one. With a minimum of 3 and readings true, true, true, true: the first differs
        /// from the initial false so the count restarts at 1, the second makes 2, the third reaches
        /// 3 and raises true, the fourth raises true again.
        /// </summary>
        public bool? CheckProximityPresence()
        {
            _logger.LogDebug($"Proximity algorithm: state={_proximityCheckValue}, count={_proximityCheckCount}");

            // read all sensor states
            var status = new int[_presenceSensorCount];
            _microController.QueryStatus().PresenceSensors.CopyTo(status, 0);
            _logger.LogDebug("Proximity sensors: " + string.Join(", ", status));

            // check state
            var newState = status.Any(it => it > 0);

            if (newState == _proximityCheckValue)
            {
                _proximityCheckCount += 1;
                if (_proximityCheckCount >= _deviceConfig.ProximityMinimumChecks)
                {
                    ProximityStatusUpdate?.Invoke(newState);

                    return newState;
                }
            }
            else
            {
                // A changed reading counts as the first of a new run.
                _proximityCheckCount = 1;
                _proximityCheckValue = newState;
            }

            return null;
        }

        /// <summary>
        /// Start a Motor to the specified Mark with a delay in Miliseconds.
        /// </summary>
        /// <param name="motorIndex">The Motor from 0 to 4.</param>
        /// <param name="destination">The destination Mark (0,1,2 or 3).</param>
        /// <param name="delay">The delay in miliseconds to apply after sending the command, before starting the next operation.
        /// A default value is set if this parameter is not specified (2000ms).</param>

        public async Task SendMotorWithDelay(int motorIndex, MotorDestinations destination, TimeSpan delay = default)
        {
            if (!_isBoardInitialized)
                throw new HardwareOperationException("Must initialize microa-controller board before using mechanical equipment.");

            // default(TimeSpan) is zero, so passing TimeSpan.Zero explicitly also yields the
            // two-second wait.
            if (delay == default) delay = DelayBetweenCommands;

            _microController.SendMotorTo(motorIndex, destination);

            await Task.Delay(delay);
        }

        /// <summary>
        /// Runs one hardware operation at a time: a call made while _isBusy is set throws at once
        /// instead of waiting. CallerMemberName supplies the calling method's name for the log
        /// lines.
        /// </summary>
        private async Task LogLockAndExecute(CancellationToken token, Func<ILogger, Task> handler, [CallerMemberName] string memberName = "Undefined")
        {
            var logger = _serviceProvider.GetRequiredService<ILogger<MelviTecProduction>>();
            logger.LogInformation("Executing IMelviTec." + memberName + " method.");

            var hasLocked = false;
            try
            {
                // WaitOne(0) tries the mutex without waiting; it is released in the finally before
                // the first await, since a Mutex must be released by the thread that acquired it
                // and the continuation may run on another thread.
                hasLocked = _operationLock.WaitOne(0);
                if (!hasLocked || _isBusy)
                    throw new HardwareOperationException("Another operation is already in progress.");

                _isBusy = true;
            }
            finally { if (hasLocked) _operationLock.ReleaseMutex(); }

            try
            {
                await handler(logger);

                logger.LogInformation("Completed IMelviTec." + memberName + " method.");
            }
            catch
            {
                // Failures are logged and rethrown unchanged.
                logger.LogWarning("Failed executing IMelviTec." + memberName + " method.");
                throw;
            }
            finally
            {
                // Cleared on success and failure alike, so a failed operation does not block later
                // ones.
                _isBusy = false;
            }
        }

        /// <summary>
        /// Same flow as the non-generic overload, passing the handler's result back to the caller.
        /// </summary>
        private async Task<T> LogLockAndExecute<T>(CancellationToken token, Func<ILogger, Task<T>> handler, [CallerMemberName] string memberName = "Undefined")
        {
            var logger = _serviceProvider.GetRequiredService<ILogger<MelviTecProduction>>();
            logger.LogInformation("Executing IMelviTec." + memberName + " method.");

            var hasLocked = false;
            try
            {
                hasLocked = _operationLock.WaitOne(0);
                if (!hasLocked || _isBusy)
                    throw new HardwareOperationException("Another operation is already in progress.");

                _isBusy = true;
            }
            finally { if (hasLocked) _operationLock.ReleaseMutex(); }

            try
            {
                var result = await handler(logger);

                logger.LogInformation("Completed IMelviTec." + memberName + " method.");

                return result;
            }
            catch
            {
                logger.LogWarning("Failed executing IMelviTec." + memberName + " method.");
                throw;
            }
            finally
            {
                _isBusy = false;
            }
        }
    }
}
