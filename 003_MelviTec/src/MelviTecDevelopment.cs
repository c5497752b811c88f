/*
 * Simulates the kiosk hardware behind IMelviTec without touching any device, so the rest of the
 * application can run on a development machine. Door, print, scan and signature operations all go
 * through LogLockAndExecute, which lets only one run at a time, then waits OperationDuration and
 * returns sample files read from the Content folder beside the executable. Card payments go
 * through a real PosPaymentService and are stored in and read back from LiteDbService. Proximity
 * and depth readings are random, and a timer can repeat the proximity check once per second and
 * raise ProximityStatusUpdate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using HardwareAccess.Services;
using Microsoft.Extensions.Logging;
using MelviTec.DataTransfer;
using MelviTec.Services;

namespace MelviTec
{
    class MelviTecDevelopment : IMelviTec
    {
        /// <summary>
        /// Process-wide flag that the constructor sets and never clears, so a second instance
        /// throws even if the first is no longer used.
        /// </summary>
        private static bool SingletonCreated = false;
        /// <summary>
        /// Every simulated mechanical operation waits this long, so a call takes about 10 seconds
        /// unless its token is cancelled first.
        /// </summary>
        private static TimeSpan OperationDuration = TimeSpan.FromSeconds(10);
        private static readonly string PrintPdfFilePath;
        private static readonly string ScanDocFilePath;
        private static readonly string ScanCardFilePath;
        private static readonly string ReadSignFilePath;

        private const string PdfDocumentLicense = "YOUR-PDFVIEW4NET-LICENSE-KEY";

        private readonly ILogger<MelviTecDevelopment> _logger;
        private readonly ILogger<PosPaymentService> _posLogger;
        private readonly Random random = Random.Shared;
        private readonly Mutex _operationLock = new Mutex();
        private readonly Timer _proximityTimer;

        /// <summary>
        /// Shared counter for generated scan file names, advanced once per returned file by
        /// ReadSignature, ScanDocument and ScanIdentityCard.
        /// </summary>
        private int _scanIndex;
        /// <summary>
        /// True while an operation's handler is running; it is set and checked only while
        /// _operationLock is held, and cleared when the handler ends.
        /// </summary>
        private bool _isBusy = false;

        static MelviTecDevelopment()
        {
            // Sample files are found next to the running executable, not the working directory, so
            // the Content folder must be deployed beside it.
            var location = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            PrintPdfFilePath = Path.Combine(location, "Content", "Lorem_ipsum.pdf");
            ScanDocFilePath = Path.Combine(location, "Content", "DocumentScan.jpg");
            ScanCardFilePath = Path.Combine(location, "Content", "run.jpg");
            ReadSignFilePath = Path.Combine(location, "Content", "SampleSignature.png");
        }
        public MelviTecDevelopment(ILogger<MelviTecDevelopment> logger, ILogger<PosPaymentService> posLogger)
        {
            // Locking on the type makes the check and the set of SingletonCreated atomic when two
            // threads construct instances at once.
            lock (typeof(MelviTecDevelopment))
            {
                if (SingletonCreated)
                    throw new ApplicationException("Service implementing IMelviTec must be singleton.");
                SingletonCreated = true;
            }

            _logger = logger;
            _posLogger = posLogger;
            // Created without a due time or period, so the callback does not run until
            // StartProximityTimer changes it.
            _proximityTimer = new Timer(state =>
            {
                CheckProximityPresence();
            });
        }

        public async Task<PosPaymentResponse> PayWithPos(decimal decimalAmount, string voucherNumber, uint currencyCode, CancellationToken token)
        {
            // Converts to minor units by truncation, e.g. 12.345 becomes 1234; the fraction beyond
            // two decimals is dropped, not rounded.
            long amount = (long)(decimalAmount*100);

            var config = new HardwareConfiguration()
            {
                PosTimeout = TimeSpan.FromSeconds(15)
            };
            var posService = new PosPaymentService(config, _posLogger);
            PosMessage messageToEftPos = await posService.Pay(amount, DateTime.Now.Ticks, currencyCode);

            // The voucher number is the key for the save and for the lookups here and in
            // ReadPayment; the currency fields are set to fixed values after Pay returns.
            messageToEftPos.VoucherNumber = voucherNumber;
            messageToEftPos.Currency = 946;
            messageToEftPos.CurrencyISO = "RON";
            LiteDbService.Save(messageToEftPos);

            // The response is built from the stored record rather than the in-memory message, so
            // it shows exactly what ReadPayment would later return.
            PosMessage messageFromEftPos = LiteDbService.Get(messageToEftPos.VoucherNumber);

            return new PosPaymentResponse
            {
                Result = messageFromEftPos.Result,
                RRN = messageFromEftPos.TlvObject?.RRN,
                IsContactless = messageFromEftPos.TlvObject?.IsContactless,
                ReceiptNumber = messageFromEftPos.Receipt,
                Operation = messageFromEftPos.Operation,
                Amount = (decimal)messageFromEftPos.Amount / 100,
                CRN = messageFromEftPos.CRN,
                Message = messageFromEftPos.Message,
                TransactionDate = PosPaymentService.DateAndTimeToDateTime(messageToEftPos),
                Currency = messageFromEftPos.Currency,
                CurrencyISO = messageFromEftPos.CurrencyISO,
            };
        }
        /// <summary>
        /// Reads a previously stored payment without contacting the terminal; unlike PayWithPos,
        /// the response leaves the currency fields unset.
        /// </summary>
        public PosPaymentResponse ReadPayment(string voucherNumber, CancellationToken token)
        {
            PosMessage messageFromEftPos = LiteDbService.Get(voucherNumber);

            return new PosPaymentResponse
            {
                Result = messageFromEftPos.Result,
                RRN = messageFromEftPos.TlvObject?.RRN,
                IsContactless = messageFromEftPos.TlvObject?.IsContactless,
                ReceiptNumber = messageFromEftPos.Receipt,
                Operation = messageFromEftPos.Operation,
                Amount = messageFromEftPos.Amount / 100m,
                CRN = messageFromEftPos.CRN,
                Message = messageFromEftPos.Message,
                TransactionDate = PosPaymentService.DateAndTimeToDateTime(messageFromEftPos),
            };
        }


        public Task OpenDepositDoor(CancellationToken token)
        {
            return LogLockAndExecute(token, async () =>
            {
                await Task.Delay(OperationDuration, token);
            });
        }

        public Task CloseDepositDoor(CancellationToken token)
        {
            return LogLockAndExecute(token, async () =>
            {
                await Task.Delay(OperationDuration, token);
            });
        }

        public Task PrintAndDeposit(Stream pdfContent, CancellationToken token)
        {
            return LogLockAndExecute(token, async () =>
            {
                await Task.Delay(OperationDuration, token);
            });
        }

        public Task PrintDocument(Stream pdfContent, CancellationToken token)
        {
            return LogLockAndExecute(token, async () =>
            {
                await Task.Delay(OperationDuration, token);
            });
        }

        public Task<FileScan> ReadSignature(CancellationToken token)
        {
            return LogLockAndExecute(token, async () =>
            {
                await Task.Delay(OperationDuration, token);
                // Each call names its file from the next counter value, e.g. Scan007.png, while
                // the content is always the same sample signature.
                return new FileScan
                {
                    FileName = $"Scan{_scanIndex++:000}" + ".png",
                    Content = File.ReadAllBytes(ReadSignFilePath)
                };
            });
        }

        public Task ResetMechanics(CancellationToken token)
        {
            return LogLockAndExecute(token, async () =>
            {
                await Task.Delay(OperationDuration, token);
            });
        }

        public Task OpenScannerDoor(CancellationToken token)
        {
            return LogLockAndExecute(token, async () =>
            {
                await Task.Delay(OperationDuration, token);
            });
        }

        public Task CloseScannerDoor(CancellationToken token)
        {
            return LogLockAndExecute(token, async () =>
            {
                await Task.Delay(OperationDuration, token);
            });
        }

        public Task<FileScan[]> ScanDocument(CancellationToken token)
        {
            return LogLockAndExecute(token, async () =>
            {
                await Task.Delay(OperationDuration, token);

                // Returns two pages with consecutive indices, e.g. Scan003.jpg and Scan004.jpg,
                // holding the same sample image.
                return new []
                {
                    new FileScan
                    {
                        FileName = $"Scan{_scanIndex++:000}" + ".jpg",
                        Content = File.ReadAllBytes(ScanDocFilePath)
                    },
                    new FileScan
                    {
                        FileName = $"Scan{_scanIndex++:000}" + ".jpg",
                        Content = File.ReadAllBytes(ScanDocFilePath)
                    }
                };
            });
        }

        public Task<FileScan> ScanIdentityCard(CancellationToken token)
        {
            return LogLockAndExecute(token, async () =>
            {
                await Task.Delay(OperationDuration, token);

                return new FileScan
                {
                    FileName = $"Scan{_scanIndex++:000}" + ".png",
                    Content = File.ReadAllBytes(ScanCardFilePath)
                };
            });
        }

        public event Action<bool> ProximityStatusUpdate;

        public void StartProximityTimer()
        {
            // Fires the first check at once, then every 1000 ms on a thread-pool thread, so event
            // handlers may run on any thread.
            _proximityTimer.Change(0, 1000);
        }

        public void StopProximityTimer()
        {
            _proximityTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public int MeasureDocumentDepthMm()
        {
            // Random depth from 0 to 299 inclusive.
            return random.Next(300);
        }

        public bool? CheckProximityPresence()
        {
            // Each of the three outcomes has a one-in-three chance; 2 yields null and raises no
            // event.
            var number = random.Next(3);
            if (number == 0)
            {
                ProximityStatusUpdate?.Invoke(false);
                return false;
            }
            if (number == 1)
            {
                ProximityStatusUpdate?.Invoke(true);
                return true;
            }

            return null;
        }

        /// <summary>
        /// Completes at once without doing anything.
        /// </summary>
        public Task SendMotorWithDelay(int motorIndex, MotorDestinations destination, TimeSpan delay = new TimeSpan())
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gives each hardware operation a log entry at start, completion or failure and rejects a
        /// call while another is running, instead of queueing it.
        /// </summary>
        private async Task LogLockAndExecute(CancellationToken token, Func<Task> handler, [CallerMemberName] string memberName = "Undefined")
        {
            _logger.LogInformation($"Executing {nameof(IMelviTec)}.{memberName} method.");

            bool hasLocked = false;
            try
            {
                // WaitOne(0) tries the mutex without waiting. The mutex only guards the
                // check-and-set of _isBusy and is released before the handler runs; that release
                // must stay before the await, because a Mutex must be released by the thread that
                // acquired it.
                hasLocked = _operationLock.WaitOne(0);
                // The _isBusy test is what rejects a call while another operation's handler is
                // still awaiting, since by then the mutex is already free.
                if (!hasLocked || _isBusy)
                    throw new HardwareOperationException("Another operation is already in progress.");
                _isBusy = true;
            }
            finally
            {
                if (hasLocked)
                    _operationLock.ReleaseMutex();
            }

            // A rejected call throws before this block, so it neither logs a failure nor clears
            // the running operation's _isBusy flag.
            try
            {
                await handler();
                _logger.LogInformation($"Completed {nameof(IMelviTec)}.{memberName} method.");
            }
            catch
            {
                // Cancellation through the token also lands here, is logged as a failure and is
                // rethrown to the caller.
                _logger.LogWarning($"Failed executing {nameof(IMelviTec)}.{memberName} method.");
                throw;
            }
            finally
            {
                _isBusy = false;
            }
        }
        /// <summary>
        /// Same flow as the non-generic overload, but passes the handler's result back to the
        /// caller.
        /// </summary>
        private async Task<T> LogLockAndExecute<T>(CancellationToken token, Func<Task<T>> handler, [CallerMemberName] string memberName = "Undefined")
        {
            _logger.LogInformation($"Executing {nameof(IMelviTec)}.{memberName} method.");

            bool hasLocked = false;
            try
            {
                hasLocked = _operationLock.WaitOne(0);
                if (!hasLocked || _isBusy)
                    throw new HardwareOperationException("Another operation is already in progress.");
                _isBusy = true;
            }
            finally
            {
                if(hasLocked)
                    _operationLock.ReleaseMutex();
            }

            try
            {
                var ret = await handler();
                _logger.LogInformation($"Completed {nameof(IMelviTec)}.{memberName} method.");
                return ret;
            }
            catch
            {
                _logger.LogWarning($"Failed executing {nameof(IMelviTec)}.{memberName} method.");
                throw;
            }
            finally
            {
                _isBusy = false;
            }
        }
    }
}
