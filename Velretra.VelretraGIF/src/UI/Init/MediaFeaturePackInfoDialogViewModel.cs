/*
 * View model for a dialog about a missing media component. It picks a download link from the
 * Windows version reported by WindowsVersionChecker and exposes it with a fixed support link. Two
 * visibility flags, which are always opposite, choose between text for a known link and text for
 * no link. All values are computed once in the constructor, and each setter raises PropertyChanged
 * only when the value actually changes.
 */
using System.ComponentModel;
using Velretra.Base.Utils;

namespace Velretra.VelretraGIF.UI.Init
{
	public class MediaFeaturePackInfoDialogViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Copying to a local is not done, so the null check and the invoke read the event field
		/// twice.
		/// </summary>
		private void OnPropertyChanged(string name)
		{
			if (this.PropertyChanged == null)
			{
				return;
			}

			this.PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		private readonly WindowsVersionChecker _versionChecker;

		private string _mediaFeaturePackUrl;
		public string MediaFeaturePackUrl
		{
			get
			{
				return this._mediaFeaturePackUrl;
			}

			set
			{
				// Equal values return early so bindings are not notified about a non-change; the
				// other setters follow the same rule.
				if (this._mediaFeaturePackUrl == value)
				{
					return;
				}

				this._mediaFeaturePackUrl = value;
				this.OnPropertyChanged(nameof(this.MediaFeaturePackUrl));
			}
		}

		private string _supportUrl;
		public string SupportUrl
		{
			get
			{
				return this._supportUrl;
			}

			set
			{
				if (this._supportUrl == value)
				{
					return;
				}

				this._supportUrl = value;
				this.OnPropertyChanged(nameof(this.SupportUrl));
			}
		}

		private bool _isKnownUrlTextVisible;
		public bool IsKnownUrlTextVisible
		{
			get
			{
				return this._isKnownUrlTextVisible;
			}

			set
			{
				if (this._isKnownUrlTextVisible == value)
				{
					return;
				}

				this._isKnownUrlTextVisible = value;
				this.OnPropertyChanged(nameof(this.IsKnownUrlTextVisible));
			}
		}

		private bool _isUnknownUrlTextVisible;
		public bool IsUnknownUrlTextVisible
		{
			get
			{
				return this._isUnknownUrlTextVisible;
			}

			set
			{
				if (this._isUnknownUrlTextVisible == value)
				{
					return;
				}

				this._isUnknownUrlTextVisible = value;
				this.OnPropertyChanged(nameof(this.IsUnknownUrlTextVisible));
			}
		}

		public MediaFeaturePackInfoDialogViewModel(WindowsVersionChecker versionChecker)
		{
			this._versionChecker = versionChecker;
			this.SupportUrl = "https://help.example/media-feature-pack";
			// The link must be resolved before the two flags, which are derived from whether it is
			// null.
			this.MediaFeaturePackUrl = this.GetMediaFeaturePackUrl();
			// These notifications fire before any view can subscribe, so bindings read the final
			// values when attached.
			this.IsKnownUrlTextVisible = this.MediaFeaturePackUrl != null;
			this.IsUnknownUrlTextVisible = this.MediaFeaturePackUrl == null;
		}

		/// <summary>
		/// Checks run from newest to oldest Windows release and return the first match. Windows 7
		/// without a service pack (version 0) and any unrecognised system fall through to null.
		/// </summary>
		private string GetMediaFeaturePackUrl()
		{
			if (this._versionChecker.IsWin10OrLater())
			{
				// Example: build 1703 is at least 1607 and gets the first link; 1511 gets the
				// second; 1507 gets the last Windows 10 link.
				var version = this._versionChecker.GetBuildNumber();
				// https://en.wikipedia.org/wiki/List_of_Microsoft_Windows_10_releases
				if (version >= 1607)
				{
					return "https://www.microsoft.com/en-us/download/details.aspx?id=53356";
				}

				if (version >= 1511)
				{
					return "https://www.microsoft.com/en-us/download/details.aspx?id=49919";
				}

				return "https://www.microsoft.com/en-us/download/details.aspx?id=48231";
			}

			if (this._versionChecker.IsWin81())
			{
				return "https://www.microsoft.com/en-us/download/details.aspx?id=40744";
			}

			if (this._versionChecker.IsWin8())
			{
				return "https://www.microsoft.com/en-us/download/details.aspx?id=30685";
			}

			if (this._versionChecker.IsWin7())
			{
				var version = this._versionChecker.GetServicePackVersion();
				if (version >= 1)
				{
					return "https://www.microsoft.com/en-us/download/details.aspx?id=16546";
				}
			}

			return null;
		}
	}
}
