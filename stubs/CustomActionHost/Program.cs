// Stand-in for Windows Installer running a custom action: it loads the custom-action assembly,
// runs the named [CustomAction] method on a session holding the given properties, and prints the
// log, the result and the properties afterwards.
// Usage: CustomActionHost.exe ASSEMBLY ACTION [NAME=VALUE ...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace CustomActionHost
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("Usage: CustomActionHost.exe ASSEMBLY ACTION [NAME=VALUE ...]");
				return 2;
			}

			var action = Assembly.LoadFrom(args[0]).GetTypes()
				.SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
				.FirstOrDefault(method => method.Name == args[1] && method.IsDefined(typeof(CustomActionAttribute)));
			if (action == null)
			{
				Console.Error.WriteLine($"No custom action '{args[1]}' in {args[0]}");
				return 2;
			}

			var properties = new Dictionary<string, string>();
			foreach (var pair in args.Skip(2))
			{
				int equals = pair.IndexOf('=');
				properties[pair.Substring(0, equals)] = pair.Substring(equals + 1);
			}

			var result = (ActionResult)action.Invoke(null, new object[] { new Session(properties, Console.Out) });

			Console.WriteLine($"ActionResult: {result}");
			foreach (var property in properties)
			{
				Console.WriteLine($"{property.Key}={property.Value}");
			}
			return result == ActionResult.Success ? 0 : 1;
		}
	}
}
