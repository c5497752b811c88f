namespace HardwareAccess.Services
{
    /// <summary>
    /// Enum used to specify the desired position of the recording head that scans the documents.
    /// </summary>
    public enum MotorDestinations
    {
        /// <summary>
        /// Zero is the stop command, not a mark: the motor stops where it is. The marks start at 1.
        /// </summary>
        StopMotor = 0,
        MarkOne = 1,
        MarkTwo = 2,
        MarkThree = 3
    }
}
