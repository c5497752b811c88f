/*
 * Reads the motherboard serial number and processor id through WMI queries. Any failure, including
 * finding no value, is rethrown as HardwareOperationException.
 */
using System.Management;
using HardwareAccess.Exceptions;

namespace MelriNo.Utility;

public static class MachineIdentificationUtility
{
	public static string GetMotherboardSerialNumber()
	{
		try
		{
			var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
			foreach (var motherBoard in searcher.Get())
			{
				if (motherBoard["SerialNumber"] != null)
				{
					return motherBoard["SerialNumber"].ToString()!;
				}
			}

			// Thrown inside the try, so it is caught and becomes the same
			// HardwareOperationException as any query failure.
			throw new Exception("Must throw if cannot find serial number.");
		}
		catch
		{
			throw new HardwareOperationException("Cannot read motherboard serial number.");	
		}
	}
		
	public static  string GetProcessorId()
	{
		try
		{
			var mc =new  ManagementClass("win32_processor");
			var moc = mc.GetInstances();
			foreach (var mo in moc)
			{
				// Returns the value from the first processor instance; a null value throws, and
				// that too becomes HardwareOperationException.
				return mo.Properties["processorID"].Value.ToString()!;
			}
			throw new Exception("Must throw if cannot find CPU ID.");
		}
		catch
		{
			throw new HardwareOperationException("Cannot read CPU ID.");
		}
	}
}
