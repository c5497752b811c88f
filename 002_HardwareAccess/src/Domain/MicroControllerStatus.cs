namespace HardwareAccess.Domain
{
    /// <summary>
    /// Class used to transfer the status of the hardware of the device.
    /// </summary>
    public class MicroControllerStatus
    {
        /// <summary>
        /// Fixed array sizes: four paper sensors and three presence sensors.
        /// </summary>
        public readonly int[] PaperSensors = new int[4];
        public readonly int[] PresenceSensors = new int[3];
        public int PageCounter { get; set; }
        public int DepthSensorMm { get; set; }
    }
}
