/*
 * Tests two installer custom actions by calling them directly on a Session built over a plain
 * dictionary, so each test reads back what the action wrote into that same dictionary.
 * SetListenPort is expected to replace an empty or non-numeric LISTENPORT with 52081 and keep a
 * numeric one. GetPrivateIp is expected to keep a given LISTENADDRESS, and otherwise to choose one
 * from the instrument configuration found under PROGRAMDATA.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Agilent.CyvaVik.ForwardProxy.CustomActions.Tests
{
	public class SetListenPortTests
	{
		[Theory]
		[InlineData("")]
		[InlineData("abc")]
		public void EmptyOrNonNumericPortBecomesDefault(string port)
		{
			var properties = new Dictionary<string, string> { ["LISTENPORT"] = port };

			// Log lines go to TextWriter.Null, so only the returned result and the property
			// dictionary are checked.
			Assert.Equal(ActionResult.Success, CustomActions.SetListenPort(new Session(properties, TextWriter.Null)));
			Assert.Equal("52081", properties["LISTENPORT"]);
		}

		[Fact]
		public void NumericPortIsKept()
		{
			var properties = new Dictionary<string, string> { ["LISTENPORT"] = "8080" };

			Assert.Equal(ActionResult.Success, CustomActions.SetListenPort(new Session(properties, TextWriter.Null)));
			Assert.Equal("8080", properties["LISTENPORT"]);
		}
	}

	/// <summary>
	/// Runs inside the network namespace that the README's test command makes: its only wired
	/// interface holds 198.51.100.10/24 and has no gateway.
	/// </summary>
	public class GetPrivateIpTests
	{
		[Fact]
		public void GivenAddressIsKept()
		{
			var properties = new Dictionary<string, string> { ["LISTENADDRESS"] = "192.0.2.7" };

			Assert.Equal(ActionResult.Success, CustomActions.GetPrivateIp(new Session(properties, TextWriter.Null)));
			Assert.Equal("192.0.2.7", properties["LISTENADDRESS"]);
		}

		[Theory]
		[InlineData("198.51.100.20", ActionResult.Success, "198.51.100.10")]
		[InlineData("203.0.113.5", ActionResult.Success, "0")]
		[InlineData("not-an-address", ActionResult.Failure, "")]
		public void InstrumentAddressSelectsInterface(string instrument, ActionResult expected, string listenAddress)
		{
			// A fresh folder for each row keeps one row from seeing another row's instrument.xml.
			var programData = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(programData, "ChromatographySystem"));
			// The IPAddress element is escaped, so it sits as text inside Configuration rather
			// than as a child element.
			File.WriteAllText(Path.Combine(programData, "ChromatographySystem", "instrument.xml"),
				$"<Instrument><Configuration>&lt;IPAddress&gt;{instrument}&lt;/IPAddress&gt;</Configuration></Instrument>");
			Environment.SetEnvironmentVariable("PROGRAMDATA", programData);
			// LISTENADDRESS starts empty so that the action has to derive an address instead of
			// keeping a given one.
			var properties = new Dictionary<string, string> { ["LISTENADDRESS"] = "" };
			try
			{
				Assert.Equal(expected, CustomActions.GetPrivateIp(new Session(properties, TextWriter.Null)));
				Assert.Equal(listenAddress, properties["LISTENADDRESS"]);
			}
			finally
			{
				// The recursive delete also removes the ChromatographySystem subfolder and its
				// file.
				Directory.Delete(programData, true);
			}
		}
	}
}
