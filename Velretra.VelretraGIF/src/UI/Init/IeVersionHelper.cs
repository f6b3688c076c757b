/*
 * Reads the installed Internet Explorer version string from the local machine registry and
 * extracts its leading integer, with 0 or null standing for "unknown".
 */
using System;
using Microsoft.Win32;

namespace Velretra.VelretraGIF.UI.Init
{
	public static class IeVersionHelper
	{
		public static string InternetExplorerVersion
		{
			get
			{
				try
				{
					using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
					{
						// svcVersion is preferred and Version is the fallback. A missing key
						// throws on key.GetValue, and a non-string value throws on the cast; both
						// are caught below and give null.
						return (string)(key.GetValue("svcVersion") ?? key.GetValue("Version"));
					}
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		public static int InternetExplorerMajorVersion
		{
			get
			{
				var major = 0;
				var ieVersion = InternetExplorerVersion;
				if (string.IsNullOrWhiteSpace(ieVersion) == false)
				{
					// Example: "11.0.9600" splits to "11", "0", "9600" and yields 11. A
					// non-numeric first part such as "x.1" makes TryParse fail, giving 0.
					var versions = ieVersion.Split('.');
					if ((versions.Length > 0) && int.TryParse(versions[0], out major))
					{
						return major;
					}
				}
				return 0;
			}
		}
	}
}
