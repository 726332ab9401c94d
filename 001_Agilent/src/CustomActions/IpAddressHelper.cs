/*
 * Picks a local IPv4 address to listen on by matching instrument addresses from configuration
 * files against the machine's Ethernet networks. GetPrivateIp gathers the IPv4 addresses of
 * non-Bluetooth Ethernet adapters without a default gateway. It then collects IPAddress values
 * from XML files under the ChromatographySystem program-data folder and returns the first adapter
 * address whose subnet, checked by IsInNetwork, contains an instrument. When no instruments are
 * configured, TryGetNoApipa chooses an adapter instead. A running log is returned through outText,
 * and "0" is returned when no address is chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml;

namespace CustomActions
{
	public static class IpAddressHelper
	{
		public static string GetPrivateIp(out string outText)
		{

			string info = string.Empty;
			string LB = Environment.NewLine;

			//
			// Get all privat IP addresses
			//
			var networks = new List<UnicastIPAddressInformation>();
			var networksWithDefaultGateway = new List<UnicastIPAddressInformation>();
			foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet && !ni.Description.Contains("Bluetooth"))
				{
					var properties = ni.GetIPProperties();
					foreach (var address in properties.UnicastAddresses)
					{
						if (address.Address.AddressFamily == AddressFamily.InterNetwork)
						{
							// Only the first gateway entry is checked; any adapter with a gateway
							// address is set aside, and only gatewayless ones become candidates.
							bool hasDefaultGateway = properties.GatewayAddresses.FirstOrDefault()?.Address != null;
							if (! hasDefaultGateway)
							{
								networks.Add(address);
								info += $"***** Network interface found: {ni.Name}:" +
									$"  IP Address: {address.Address} Subnet mask: {address.IPv4Mask}, {ni.OperationalStatus}{LB}";
							}
							else
							{
								networksWithDefaultGateway.Add(address);
							}
						}
					}
				}
			}


			//
			// Get instrument XML config files
			//
			var xmlDataDir = Environment.ExpandEnvironmentVariables("%PROGRAMDATA%\\ChromatographySystem");
			var instrumentAdresses = new List<string>();

			if (Directory.Exists(xmlDataDir))
			{
				var fileEntries = Directory.GetFiles(xmlDataDir, "*.xml");

				if (fileEntries.Length > 0)
				{
					foreach (string file in fileEntries)
					{
						var doc = new XmlDocument();
						// A malformed file makes Load throw, and the exception leaves this method,
						// so the calling custom action reports failure.
						doc.Load(file);
						info += $"***** Instrument XML file found: {file}{LB}";
						var strval = doc.InnerXml;
						// The pattern matches the tags in escaped form, so it finds IPAddress
						// markup held as escaped text inside the document; empty captures are
						// skipped below.
						var regexp = new Regex(@"&lt;IPAddress&gt;(.*?)&lt;/IPAddress&gt;");
						foreach (Match match in regexp.Matches(strval))
						{
							if (!string.IsNullOrEmpty(match.Groups[1].Value))
							{
								instrumentAdresses.Add(match.Groups[1].Value);
							}
						}
					}
				}
				else
				{
					info += $"***** No instrument files were found in '{xmlDataDir}'{LB}";
				}
			}
			else
			{
				info += $"***** Folder '{xmlDataDir}' does not exist.{LB}";
			}

            // Duplicates are removed and the rest sorted as strings, which fixes the order in
            // which instruments are tried below.
            var ipAdresses = instrumentAdresses.Distinct().ToList();
            ipAdresses.Sort();

            if (ipAdresses.Count > 0)
			{
				info += $"***** Instrument IP addresses found in XML files: {LB}";
				foreach (var ip in ipAdresses)
				{
                    info += $"***** {ip}, ";
                }

				info += LB;
			}
			else
			{
				info += $"***** No instrument IP addresses found in XML files: {LB}";
			}

			//
			// Select the network interface
			//

			if (ipAdresses.Count == 0)
			{
				if (networks.Count > 0)
				{
					UnicastIPAddressInformation selectedInterface = TryGetNoApipa(networks);
					info += $"***** No configured instruments present but private IP address(es) found, this one was taken:   {selectedInterface.Address}{LB}";

					outText = info;

					return selectedInterface.Address.ToString();
				}
				else
				{
					info += $"***** No private network found. Will listen on all IP addresses.{LB}";
					outText = info;
					return "0";
				}
			}
			else
			{
				// Iterate through all instrument IP's until a match was found
                foreach (var ip in ipAdresses)
                {
                    if (networks.Count > 0)
					{
                        // Parse throws on text that is not an address, and an IPv6 value makes
                        // IsInNetwork throw because its byte count differs from the IPv4 mask.
                        var instrumentAddress = IPAddress.Parse(ip);
                        // Iterate through all private IP's until a match was found
                        foreach (var network in networks)
						{
							info += $"***** Matching instrument IP address {instrumentAddress} against private network: {network.Address}/{network.IPv4Mask}{LB}";

							// The first instrument in sorted order whose subnet matches any
							// candidate adapter decides the result.
							if (IsInNetwork(network, instrumentAddress))
							{
								Console.Out.WriteLine();
								info += $"************* Interface with IP {network.Address} will be used, instrument with IP {ip} is in this network.{LB}";
								outText = info;
								// Use the first IP address that was found in the private local network
								return network.Address.ToString();
							}
							else
							{
								continue;
							}
   
						}
					}
					else
					{
						info += $"***** Configured instruments present but no private network found. Will listen on all IP addresses.{LB}";
						outText = info;
						return "0";
					}

				}


				info += $"***** No matching configuration of instruments and interfaces could be found. Will listen on all IP addresses.{LB}";

				outText = info;
				return "0";
			}
		}

		/// <summary>
		/// Returns the first candidate whose text does not start with "169", or the first candidate
		/// if all do; the caller only calls this with a non-empty list.
		/// </summary>
		private static UnicastIPAddressInformation TryGetNoApipa(List<UnicastIPAddressInformation> addressesNoDefaultGateway)
		{
			foreach (var addr in addressesNoDefaultGateway)
			{
				if (! addr.Address.ToString().Substring(0, 3).Equals("169"))
				{
					return addr;

				}
			}

			return addressesNoDefaultGateway.ElementAt(0);
		}

		private static bool IsInNetwork(UnicastIPAddressInformation unicastInfo, IPAddress ipAddress)
		{
			
			byte[] ipBytes = ipAddress.GetAddressBytes();
			byte[] interfaceAddressBytes = unicastInfo.Address.GetAddressBytes();
			byte[] subnetMaskBytes = unicastInfo.IPv4Mask.GetAddressBytes();

			if (ipBytes.Length != interfaceAddressBytes.Length || ipBytes.Length != subnetMaskBytes.Length)
			{
				throw new ArgumentException("IP address lengths do not match.");
			}

			for (int i = 0; i < ipBytes.Length; i++)
			{
				if ((ipBytes[i] & subnetMaskBytes[i]) != (interfaceAddressBytes[i] & subnetMaskBytes[i]))
				{
					return false;
				}
			}

			return true;
		}
	}
}
