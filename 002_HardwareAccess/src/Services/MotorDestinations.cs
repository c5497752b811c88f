namespace HardwareAccess.Services
{
    /// <summary>
    /// Enum used to specify the desired position of the recording head that scans the documents.
    /// </summary>
    public enum MotorDestinations
    {
        /// <summary>
        /// Numbering starts at 1, so a default of zero is not a valid destination.
        /// </summary>
        START = 1,
        END = 2,
        MIDDLE = 3
    }
}
