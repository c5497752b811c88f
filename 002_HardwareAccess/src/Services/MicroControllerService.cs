using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using Microsoft.Extensions.Logging;

namespace HardwareAccess.Services
{
    /// <summary>
    /// Service used to drive the microcontroller board (motors, stapler, sensors) over the serial
    /// port named by HardwareConfiguration.MicroControllerCom.
    ///
    /// Line protocol (ASCII, 115200 8N1, every line ends in '\n'): each command gets one reply line,
    /// "OK" or "ERR text", except STATUS, which is answered by the status line.
    ///   RESET | DUMMY | INIT          reset the board, wake it, set it up
    ///   MOTOR m d                     send motor m (0-4) to mark d (1-3); d = 0 stops it
    ///   POWER m p                     power motor m on (1) or off (0)
    ///   STAPLER p                     power the stapler on (1) or off (0)
    ///   STATUS                        "STATUS p0 p1 p2 p3 s0 s1 s2 pages depth": paper sensors,
    ///                                 presence sensors, page counter, depth in mm
    /// </summary>
    public class MicroControllerService
    {
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan PaperPollInterval = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan PaperWaitTimeout = TimeSpan.FromSeconds(20);

        private readonly HardwareConfiguration _config;
        private readonly ILogger<MicroControllerService> _logger;
        /// <summary>
        /// Held from a command's write to its reply, so concurrent callers never read each other's reply.
        /// </summary>
        private readonly object _lineLock = new object();
        private SerialPort _port;

        public MicroControllerService(HardwareConfiguration config, ILogger<MicroControllerService> logger)
        {
            _config = config;
            _logger = logger;
        }

        public void InitSerial()
        {
            lock (_lineLock)
            {
                _port?.Dispose();
                _port = new SerialPort(_config.MicroControllerCom, 115200, Parity.None, 8, StopBits.One)
                {
                    NewLine = "\n",
                    ReadTimeout = (int)ReplyTimeout.TotalMilliseconds,
                    WriteTimeout = (int)ReplyTimeout.TotalMilliseconds
                };
                try
                {
                    _port.Open();
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
                {
                    throw new HardwareAccessException($"Cannot open the microcontroller port '{_config.MicroControllerCom}'.", e);
                }
            }
        }

        public void ResetBoard() => Command("RESET");

        public void Dummy() => Command("DUMMY");

        public void InitBoard() => Command("INIT");

        public void SendMotorTo(int motorIndex, MotorDestinations destination) => Command($"MOTOR {motorIndex} {(int)destination}");

        public void PowerMotor(int motorIndex, int power) => Command($"POWER {motorIndex} {power}");

        public void PowerStapler(bool on) => Command($"STAPLER {(on ? 1 : 0)}");

        /// <summary>
        /// Reads the board's sensors, trying up to tries times; null when no try gets a valid reply.
        /// </summary>
        public MicroControllerStatus QueryStatus(int tries = 3)
        {
            for (var i = 0; i < tries; ++i)
            {
                try
                {
                    var status = ParseStatus(Exchange("STATUS"));
                    if (status is not null)
                        return status;
                }
                catch (HardwareAccessException e)
                {
                    _logger.LogWarning($"Status query {i + 1} of {tries} failed: {e.Message}");
                }
            }

            return null;
        }

        /// <summary>
        /// Polls until the paper sensor reads as asked (true), or the wait times out (false).
        /// </summary>
        public async Task<bool> WaitForPaperStatusChange(int sensorIndex, bool present)
        {
            var deadline = DateTime.UtcNow + PaperWaitTimeout;
            do
            {
                var status = QueryStatus(1);
                if (status is not null && (status.PaperSensors[sensorIndex] != 0) == present)
                    return true;
                await Task.Delay(PaperPollInterval);
            } while (DateTime.UtcNow < deadline);

            return false;
        }

        private void Command(string command)
        {
            var reply = Exchange(command);
            if (reply != "OK")
                throw new HardwareAccessException($"The board refused '{command}': {reply}");
        }

        private string Exchange(string command)
        {
            lock (_lineLock)
            {
                if (_port is null || !_port.IsOpen)
                    throw new HardwareAccessException("The microcontroller port is not open.");
                try
                {
                    // A reply that came after its command timed out must not pass for this one's.
                    _port.DiscardInBuffer();
                    _port.WriteLine(command);
                    var reply = _port.ReadLine().Trim();
                    _logger.LogDebug($"Board: {command} -> {reply}");
                    return reply;
                }
                catch (Exception e) when (e is TimeoutException || e is IOException || e is InvalidOperationException)
                {
                    throw new HardwareAccessException($"The microcontroller board did not answer '{command}'.", e);
                }
            }
        }

        private static MicroControllerStatus ParseStatus(string reply)
        {
            var parts = reply.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var values = new int[9];
            if (parts.Length != 10 || parts[0] != "STATUS" || !Enumerable.Range(0, 9).All(i => int.TryParse(parts[i + 1], out values[i])))
                return null;

            var status = new MicroControllerStatus { PageCounter = values[7], DepthSensorMm = values[8] };
            Array.Copy(values, 0, status.PaperSensors, 0, 4);
            Array.Copy(values, 4, status.PresenceSensors, 0, 3);
            return status;
        }
    }
}
