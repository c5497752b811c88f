/*
 * Holds the COM setting strings for the POS and microcontroller and the POS timeout.
 */
using System;

namespace HardwareAccess.Domain
{
    /// <summary>
    /// Aggregates
    /// </summary>
    public class HardwareConfiguration
    {
        public string PosCom { get; set; }
        public TimeSpan PosTimeout { get; set; }
        public string MicroControllerCom { get; set; }
    }
}
