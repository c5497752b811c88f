namespace HardwareAccess.Services.Scanner
{
	/// <summary>
	/// Enum that is used to specify the results of the communication with the wrapper(dll that interecepts the WIA implementation).
	/// </summary>
    public enum MessageType {
		/// <summary>
		/// Values identify wrapper results, so they must stay in step with the wrapper.
		/// </summary>
		Unknown = 0x000,
		ScanFinished = 0x0001,
		PageScanned = 0x0002,
		StartScan = 0x0003,
		ScanError = 0x0004,

		StartScanCI = 0x0005,

		StartScanCanon = 0x0006,

		FeederEmptyError = 0x0007
    }

	/// <summary>
	/// Enum that is used for indetifying the scanner from the hardware.
	/// </summary>
	public enum ScanType
	{
		/// <summary>
		/// Zero is Invalid, so an unset value is never read as a real scan type.
		/// </summary>
		Invalid = 0x000,
		Document = 0x0001,
		IdentityCard = 0x0002
	}
}
