using System;
using System.IO;
using HardwareAccess.Domain;
using Microsoft.Extensions.Logging;
using SignaturePad;

namespace HardwareAccess.Services
{
    /// <summary>
    /// Arguments of FinishSigningEvent: the PNG file that holds the signature.
    /// </summary>
    public class FinishSigningEventArgs : EventArgs
    {
        public string FilePath { get; set; }
    }

    /// <summary>
    /// Service used to read a signature from the signature pad.
    /// </summary>
    public class SignaturePadService
    {
        private readonly ApplicationPaths _appPaths;
        private readonly ILogger<SignaturePadService> _logger;
        private readonly PadDevice _pad = new PadDevice();

        /// <summary>
        /// Raised once the signer confirmed and the signature was saved under SignaturesDir.
        /// </summary>
        public event EventHandler<FinishSigningEventArgs> FinishSigningEvent;

        public SignaturePadService(ApplicationPaths appPaths, ILogger<SignaturePadService> logger)
        {
            _appPaths = appPaths;
            _logger = logger;
            _pad.SignatureConfirmed += OnSignatureConfirmed;
        }

        /// <summary>
        /// Shows the signing screen on the pad; the signature arrives through FinishSigningEvent.
        /// </summary>
        public void ActivatePadScreen()
        {
            _pad.ShowSigningScreen("Semnati pe ecran, apoi confirmati.");
        }

        private void OnSignatureConfirmed(object sender, SignatureEventArgs args)
        {
            Directory.CreateDirectory(_appPaths.SignaturesDir);
            var filePath = Path.Combine(_appPaths.SignaturesDir, $"Signature_{DateTime.Now:yyyyMMddHHmmssfff}.png");
            File.WriteAllBytes(filePath, args.PngImage);
            _logger.LogInformation("Signature saved to " + filePath);
            FinishSigningEvent?.Invoke(this, new FinishSigningEventArgs { FilePath = filePath });
        }
    }
}
