using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Brimeto.AuthAPI
{

	public class AssemblyResolver
	{
		/// <summary>
		/// Prefixes are tried in order. The empty prefix comes first and matches files named
		/// exactly as the requested assembly.
		/// </summary>
		static readonly string[] namespaces = {
			"", // in case they're not prefixed
			"Brimeto.",
			"RefMan.",
			"Brimeto.RefMan.",
			"AppRepo.",
			"Brimeto.AppRepo.",
			"BrimetoRibbon.",
			"MaterialDesignThemes.",
			"MaterialDesignThemes.Wpf",
		};

		/// <summary>
		/// the idea is that we can resolve assemblies if we know our naming convention
		/// but they can be stored in and loaded from long and unpredictable locations
		/// </summary>
		/// <param name="args"></param>
		/// <param name="loadSatellites"></param>
		/// <returns></returns>
		public static Assembly ResolveBrimetoAssembly(ResolveEventArgs args, bool loadSatellites = false)
		{
			// Both the caller and this assembly are searched, covering files beside either one and
			// resources embedded in either.
			var searchAssemblies = new Assembly[] {
				Assembly.GetCallingAssembly(),
				Assembly.GetExecutingAssembly()
			};
			// We want to find the DLL corresponding to the requested assembly
			// - Look in expected locations using the naming convention
			// This event handler WILL be run if _any_ dll is not found, so make sure we should resolve it

			var asm = new AssemblyName(args.Name);
			Assembly retAssembly = null;
			foreach (var ns in namespaces)
			{
				// A request for "Foo" with prefix "Brimeto." looks for "Brimeto.Foo.dll".
				string asmFilename = ns + asm.Name + ".dll";

				foreach (var a in searchAssemblies)
				{
					var asmPath = a.Location;
					// Assemblies loaded from bytes have an empty Location, so they skip the folder
					// search.
					var dir = string.IsNullOrWhiteSpace(asmPath) ? null : Path.GetDirectoryName(asmPath);
					if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
					{
						// First, try looking in the bin folder ..
						var asmCandidatePath = Path.Combine(dir, asmFilename);
						if (File.Exists(asmCandidatePath))
							retAssembly = Assembly.LoadFrom(asmCandidatePath);
					}
					// Embedded resources are checked only when no file was found beside the
					// assembly.
					if (retAssembly == null)
					{
						// Second, try looking in embedded resources
						byte[] asmData = null;
						var names = a.GetManifestResourceNames();
						// The resource name must match the file name exactly, prefix included.
						if (names.Contains(asmFilename))
						{
							using (var stm = a.GetManifestResourceStream(asmFilename))
							{
								asmData = new byte[stm.Length];
								stm.Read(asmData, 0, asmData.Length);
							}
						}
						if (asmData != null)
						{
							retAssembly = Assembly.Load(asmData);
						}
					}
					if (retAssembly != null)
					{
						if (loadSatellites) LoadSatelliteAssemblies(retAssembly);
						return retAssembly;
					}
				}
			}
			// Returning null tells the runtime this handler could not resolve the name.
			return null;

		}

		/// <summary>
		/// load all satelite assemblies for a given assembly
		/// this is useful to ensure that all language versions of MaterialDesignXaml are loaded and ready to be applied
		/// </summary>
		/// <param name="assembly"></param>
		/// <returns></returns>
		public static IEnumerable<Assembly> LoadSatelliteAssemblies(Assembly assembly)
		{
			var ret = new List<Assembly>();
			// The invariant culture is left out. Cultures without a satellite throw, and those
			// exceptions are ignored so the rest still load.
			foreach (var c in CultureInfo.GetCultures(CultureTypes.AllCultures).Except(new[] { CultureInfo.InvariantCulture }))
			{
				try
				{
					var sa = assembly.GetSatelliteAssembly(c);
					if (sa != null) ret.Add(sa);
				}
				catch { }
			}
			return ret;
		}
	}
}
