/*
 * Rejects Windows versions older than 6.1 by showing a localized error dialog and returning
 * Unsupported. The overload taking a Version makes the rule testable without the real OS.
 */
using Velretra.Error;
using Velretra.UI.Common;
using System;

namespace Velretra.VelretraGIF.UI.Init
{
	public class VersionCheckHandler
	{
		private readonly IDialogService _dialogService;

		public VersionCheckHandler(IDialogService dialogService)
		{
			this._dialogService = dialogService;
		}

		public EnvironmentCheckResult CheckVersionAndAlertIfNeeded()
		{
			return this.CheckVersionAndAlertIfNeeded(Environment.OSVersion.Version);
		}

		public EnvironmentCheckResult CheckVersionAndAlertIfNeeded(Version version)
		{
			// Examples: 6.0 fails, 6.1 and 6.3 pass, 10.0 passes. A major of 7, 8 or 9 also fails,
			// because it neither equals 6 nor reaches 10.
			if (!((version.Major == 6 && 1 <= version.Minor) || 10 <= version.Major))
			{
				this._dialogService.ShowErrorDialog(Multilingual.Search(Multilingual.Key.ErrorUnsupportedWindowsVersion));
				return EnvironmentCheckResult.Unsupported;
			}

			return EnvironmentCheckResult.Supported;
		}
	}
}
