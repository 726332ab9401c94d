/*
 * Two installer custom actions fill in session properties that were left unset. SetListenPort
 * makes sure LISTENPORT holds an integer, falling back to 52081. GetPrivateIp fills an empty
 * LISTENADDRESS from IpAddressHelper.GetPrivateIp. Each action logs its steps to the session and
 * turns any exception into ActionResult.Failure instead of letting it escape.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;


namespace Agilent.CyvaVik.ForwardProxy.CustomActions
{
	public class CustomActions
	{
		[CustomAction]
		public static ActionResult SetListenPort(Session session)
		{
			try
			{
				session.Log("Begin SetListenPort CustomAction");

				string listenPortText = session["LISTENPORT"];
				int listenPort;

				// Both an empty value and a non-integer such as "abc" lead to the default, which
				// is written back so later steps see a valid number; a parsable user value is kept
				// as typed.
				if (string.IsNullOrEmpty(listenPortText) || !int.TryParse(listenPortText, out listenPort))
				{
					listenPort = 52081;
					session.Log("Using default integer value.");
					session["LISTENPORT"] = listenPort.ToString();
				}
				else
				{
					session.Log("Using user-provided integer value.");
				}

				session.Log($"Listen Port: {listenPort}");

				session.Log("End SetListenPort CustomAction");
				return ActionResult.Success;
			}
			catch (Exception ex)
			{
				session.Log("Error in SetListenPort CustomAction: " + ex.Message);
				return ActionResult.Failure;
			}
		}

		[CustomAction]
		public static ActionResult GetPrivateIp(Session session)
		{
			try
			{
				session.Log("Begin GetIpAddress CustomAction");

				string listenAddress = session["LISTENADDRESS"];

				// Detection runs only for an empty property; the helper's diagnostic text is
				// logged and its result, possibly "0", is stored back.
				if (string.IsNullOrEmpty(listenAddress))
				{
					listenAddress = global::CustomActions.IpAddressHelper.GetPrivateIp(out string outText);
					session.Log("Using IP address from helper method.\n");
					session.Log("Further info:\n");
					session.Log(outText + "\n");
					// Set the property value. You can use this value in your install or uninstall sequences.
					session["LISTENADDRESS"] = listenAddress;
				}
				else
				{
					session.Log("Using user-provided IP address.");
				}

				// Log the value for debugging purposes.
				session.Log("IP Address: " + listenAddress);

				session.Log("End GetIpAddress CustomAction");
				return ActionResult.Success;
			}
			catch (Exception ex)
			{
				session.Log("Error in GetIpAddress CustomAction: " + ex.Message);
				return ActionResult.Failure;
			}
		}
		
	}
}
