using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using HardwareAccess.Services.Scanner;
using Microsoft.Extensions.Logging;

namespace HardwareAccess.Services
{
    /// <summary>
    /// Service used to scan documents and identity cards through the scanner wrapper (TCPClient).
    ///
    /// A message's text is its MessageType number, '|', then its data:
    ///   "3|folder" / "5|folder"   StartScan / StartScanCI: scan into that folder (sent)
    ///   "2|file"                  PageScanned: a page was written to that file
    ///   "1|"                      ScanFinished: no more pages
    ///   "4|text" / "7|"           ScanError with its reason / FeederEmptyError
    /// </summary>
    public class ScannerService
    {
        private static readonly TimeSpan ScanTimeout = TimeSpan.FromMinutes(2);

        private readonly ApplicationPaths _appPaths;
        private readonly ILogger<ScannerService> _logger;

        public ScannerService(ApplicationPaths appPaths, ILogger<ScannerService> logger)
        {
            _appPaths = appPaths;
            _logger = logger;
        }

        /// <summary>
        /// Scans every page in the feeder (a document) or the identity card and returns the files.
        /// </summary>
        public async Task<FileScan[]> ScanFromDeviceAsync(ScanType type = ScanType.Document)
        {
            var folder = type == ScanType.IdentityCard ? _appPaths.IdentityCardScanDir : _appPaths.DocumentScanDir;
            var request = type == ScanType.IdentityCard ? MessageType.StartScanCI : MessageType.StartScan;
            Directory.CreateDirectory(folder);

            var pages = new List<FileScan>();
            var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var finished = new TaskCompletionSource<FileScan[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // shutDown is final, so every scan has a client of its own.
            var client = new TCPClient(_logger);
            client.ConnectedEvent += (sender, args) => connected.TrySetResult(true);
            client.ConnectErrorEvent += (sender, args) => connected.TrySetResult(false);
            client.MessageReceivedEvent += (sender, args) =>
            {
                try
                {
                    OnMessage(args.MessageString, pages, finished);
                }
                catch (Exception e)
                {
                    finished.TrySetException(new HardwareOperationException("Cannot read the scanned page.", e));
                }
            };

            try
            {
                client.ConnectToServer();
                if (!await connected.Task)
                    throw new HardwareAccessException("Cannot connect to the scanner.");

                client.sendMessage($"{(int)request}|{folder}");
                return await finished.Task.WaitAsync(ScanTimeout);
            }
            catch (TimeoutException)
            {
                throw new HardwareAccessException("The scanner did not finish the scan in time.");
            }
            finally
            {
                client.shutDown();
            }
        }

        private void OnMessage(string message, List<FileScan> pages, TaskCompletionSource<FileScan[]> finished)
        {
            _logger.LogDebug("Scanner message " + message);
            var separator = message.IndexOf('|');
            var data = separator < 0 ? "" : message.Substring(separator + 1);
            int.TryParse(separator < 0 ? message : message.Substring(0, separator), out var number);

            switch ((MessageType)number)
            {
                case MessageType.PageScanned:
                    pages.Add(new FileScan { FileName = Path.GetFileName(data), Content = File.ReadAllBytes(data) });
                    break;
                case MessageType.ScanFinished:
                    finished.TrySetResult(pages.ToArray());
                    break;
                case MessageType.FeederEmptyError:
                    finished.TrySetException(new HardwareOperationException("Nu exista documente in scanner!"));
                    break;
                case MessageType.ScanError:
                    finished.TrySetException(new HardwareOperationException("Eroare la scanare: " + data));
                    break;
            }
        }
    }
}
