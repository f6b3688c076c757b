/*
 * Plays a WAV embedded as a manifest resource without blocking the caller.
 */
using System.Media;
using System.Reflection;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.UI.Service
{
	public class SoundPlayService
	{
		public virtual Task PlaySoundAsync(string resourceName)
		{
			// PlaySync runs on a pool thread, so the returned task completes only after playback
			// ends and the stream has been disposed.
			return Task.Run(() =>
			{
				using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
				{
					var player = new SoundPlayer(stream);
					player.PlaySync();
				}
			});
		}
	}
}
