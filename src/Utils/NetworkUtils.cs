/*
 * Reports connectivity through the native wininet `InternetGetConnectedState` call and finds the
 * host's first IPv4 address by DNS lookup of the machine name.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
	public class NetworkUtils
	{
		[DllImport("wininet.dll", SetLastError = true)]
		[Obsolete("API is not recommended, use the INetworkListManager::GetConnectivity method instead https://docs.microsoft.com/en-us/windows/win32/api/wininet/nf-wininet-internetgetconnectedstate")]
		private static extern bool InternetGetConnectedState(out ConnectionStates lpdwFlags, int dwReserved);

		/// <summary>
		/// Bit flags for the native out parameter; a state can combine several values.
		/// </summary>
		[Flags]
		private enum ConnectionStates : int
		{
			Modem = 0x1,
			LAN = 0x2,
			Proxy = 0x4,
			RasInstalled = 0x10,
			Offline = 0x20,
			Configured = 0x40
		};

		public static bool InternetConnectionAvailable
		{
			get
			{
				ConnectionStates state;

				// Only the call's boolean result is returned; the flags written to `state` are
				// discarded.
				return InternetGetConnectedState(out state, 0);
			}
		}

		public static bool HasInternetConnection
		{
			get
			{
				return true;
			}
		}

		public static string DeviceIP
		{
			get
			{
				var host = Dns.GetHostEntry(Dns.GetHostName());
				// When the host has no IPv4 address, `FirstOrDefault` yields null and `ToString`
				// throws `NullReferenceException`.
				return host.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork).ToString();
			}
		}
	}
}
