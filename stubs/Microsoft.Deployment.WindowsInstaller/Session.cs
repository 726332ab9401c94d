// Stand-in for Windows Installer's custom-action API (DTF's Microsoft.Deployment.WindowsInstaller),
// which only works inside a running installation through msi.dll. It holds only what the custom
// actions call: the session's properties and its log.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Deployment.WindowsInstaller
{
	public enum ActionResult
	{
		Success,
		Failure
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class CustomActionAttribute : Attribute
	{
	}

	public class Session
	{
		private readonly IDictionary<string, string> properties;
		private readonly TextWriter log;

		/// <summary>
		/// The installer's part: properties are read and written in place, log lines go to the writer.
		/// </summary>
		public Session(IDictionary<string, string> properties, TextWriter log)
		{
			this.properties = properties;
			this.log = log;
		}

		/// <summary>
		/// An unset property reads as an empty string, as in Windows Installer.
		/// </summary>
		public string this[string property]
		{
			get { return properties.TryGetValue(property, out string value) ? value : string.Empty; }
			set { properties[property] = value; }
		}

		public void Log(string msg)
		{
			log.WriteLine(msg);
		}
	}
}
