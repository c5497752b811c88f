/*
 * Classifies IP addresses as private or loopback and finds the local IPv4 address of the interface
 * that owns the first IPv4 gateway found.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MelriNo.Utility;

public static class IpAddressUtility
{
	/// <summary>
	/// Check if provided IP address is in private range. 
	/// </summary>
	/// <returns>True - if private IP address</returns>
	public static bool IsPrivateIPAddress(IPAddress ipAddress)
	{
		var ipBytes = ipAddress.GetAddressBytes();
		
		if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
		{
			if (ipBytes[0] == 10 || //  10.0.0.0/8 
			    (ipBytes[0] == 172 && ipBytes[1] >= 16 && ipBytes[1] <= 31) || //  172.16.0.0/12 
			    (ipBytes[0] == 192 && ipBytes[1] == 168) ||//  192.168.0.0/16 
			    IPAddress.IsLoopback(ipAddress)) 
			{
				return true;
			}
		}
		if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
		{
			// 253 is 0xFD. The mask keeps the top two bits of the second byte, e.g. fe80 and febf
			// give 0x80 and match, while fec0 gives 0xC0 and does not.
			if (ipBytes[0] == 253 || // fd00::/8 
				(ipBytes[0] == 254 && (ipBytes[1] & 0b1100_0000) == 0b1000_0000) || // fe80::/10 
				IPAddress.IsLoopback(ipAddress))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Get IP address of default network interface.
	/// </summary>
	public static IPAddress GetLocalIpForDefaultRouteInterface()
	{
		// The "default" gateway is the first IPv4 gateway among interfaces that are up, in
		// enumeration order.
		var defaultGateway = NetworkInterface.GetAllNetworkInterfaces()
			.Where(n => n.OperationalStatus == OperationalStatus.Up)
			.SelectMany(n => n.GetIPProperties().GatewayAddresses)
			.FirstOrDefault(g => g.Address.AddressFamily.ToString() == "InterNetwork");
		if (defaultGateway == null)
		{
			throw new Exception("No network interfaces with an IPv4 gateway were found.");
		}
 
		// Searches all interfaces, including ones that are down, for the first one listing that
		// gateway address.
		var defaultIface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(
			n => n.GetIPProperties().GatewayAddresses.Any(it => it.Address.Equals(defaultGateway.Address)));
		if (defaultIface == null)
		{
			throw new Exception("No network interface found for the default gateway.");

		}
 		
		// Returns null when that interface has no IPv4 unicast address.
		return defaultIface.GetIPProperties().UnicastAddresses.FirstOrDefault((ip => ip.Address.AddressFamily.ToString() =="InterNetwork"))?.Address;
	}
}
