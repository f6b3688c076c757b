/*
 * Reads the installed Internet Explorer version from the registry, preferring svcVersion over
 * Version, and derives its major number; a missing key or any read error yields null and then 0.
 */
namespace Velretra.VelretraGIF.UI.Init
{
	public static class IEVersionHelper
	{
		public static string InternetExplorerVersion
		{
			get
			{
				try
				{
					using (var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Internet Explorer"))
					{
						return (string)(regKey.GetValue("svcVersion") ?? regKey.GetValue("Version"));
					}
				}
				catch (System.Exception)
				{
					return null;
				}
			}
		}

		public static int InternetExplorerMajorVersion
		{
			get
			{
				string ver = InternetExplorerVersion;
				if (!string.IsNullOrWhiteSpace(ver))
				{
					// For example, "11.0.9600" gives 11.
					string[] parts = ver.Split('.');
					if (parts.Length > 0)
					{
						int major;
						if (int.TryParse(parts[0], out major))
						{
							return major;
						}
					}
				}
				return 0;
			}
		}
	}
}
