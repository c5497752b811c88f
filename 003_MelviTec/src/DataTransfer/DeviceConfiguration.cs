/*
 * Holds device settings: a printer name with a preset default, plus a proximity check count and
 * interval that default to zero.
 */
using System;

namespace MelviTec.DataTransfer
{
    public class DeviceConfiguration
    {
        public string LaserPrinterName { get; set; } = "HP LaserJet M109-M112";
        public int ProximityMinimumChecks { get; set; }
        public TimeSpan ProximityCheckInterval { get; set; }
    }
}
