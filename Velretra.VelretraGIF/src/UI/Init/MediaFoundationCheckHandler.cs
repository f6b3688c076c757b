/*
 * Probes whether the video encoder can start. On an N edition of Windows, a failure is turned into
 * a dialog and an Unsupported result; on any other edition the failure is propagated to the
 * caller.
 */
using Velretra.Base.Utils;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.UI.Capture;
using System;

namespace Velretra.VelretraGIF.UI.Init
{
	public class MediaFoundationCheckHandler
	{
		private readonly IVideoEncoder _videoEncoder;
		private readonly WindowNavigator _windowNavigator;
		private readonly WindowsVersionChecker _versionChecker;

		public MediaFoundationCheckHandler(IVideoEncoder videoEncoder, WindowNavigator windowNavigator, WindowsVersionChecker versionChecker)
		{
			this._videoEncoder = videoEncoder;
			this._windowNavigator = windowNavigator;
			this._versionChecker = versionChecker;
		}

		public EnvironmentCheckResult CheckAndAlertIfNeeded()
		{
			try
			{
				// Success of Initialize alone is taken as proof of support; nothing is undone
				// afterwards.
				this._videoEncoder.Initialize();
				return EnvironmentCheckResult.Supported;
			}
			catch (Exception ex)
			{
				if (this._versionChecker.IsNEdition() == false)
				{
					// Rethrowing with a bare throw keeps the original stack trace for non-N
					// editions.
					throw;
				}

				// N Edition では MediaFoundation が使えないので、その旨をユーザに通知する
				Console.WriteLine(ex);
				this._windowNavigator.ShowMediaFeaturePackInfoDialog();
			}

			return EnvironmentCheckResult.Unsupported;
		}
	}
}
