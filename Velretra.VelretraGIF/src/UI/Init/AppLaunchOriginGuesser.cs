/*
 * Guesses how the application was started. It first checks for command-line flags, then falls back
 * to testing whether the mouse cursor lies over the primary screen's taskbar. The taskbar's
 * rectangle is inferred from the gap between the screen bounds and the working area.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Velretra.VelretraGIF.UI.Init
{
	internal class AppLaunchOriginGuesser
	{
		/// <summary>
		/// Order decides priority: if several flags are present, /lsk wins over /ltt, which wins
		/// over /lrn, and the cursor test runs only when no flag matched.
		/// </summary>
		public AppLaunchOrigin Guess()
		{
			if (this.IsLaunchedByShortcutKey())
			{
				return AppLaunchOrigin.ShortcutKey;
			}

			if (this.IsLaunchedFromTaskTray())
			{
				return AppLaunchOrigin.TaskTray;
			}

			if (this.IsLaunchedFromReplayNotification())
			{
				return AppLaunchOrigin.ReplayNotification;
			}

			// Cursor.Position and Screen bounds use the same screen coordinates, so the cursor can
			// be tested directly against the rectangle.
			var mousePosition = new Point(Cursor.Position.X, Cursor.Position.Y);

			var taskbarRect = this.FindTaskbarRectangle();
			var origin = AppLaunchOrigin.Unkown;
			if (taskbarRect.HasValue)
			{
				// With bounds of 0,0,1920,1080 and a working area of 0,0,1920,1040, the taskbar is
				// at (0,1040,1920,40). A cursor at y=1060 gives Taskbar, and one at y=500 gives
				// Unkown.
				origin = taskbarRect.Value.Contains(mousePosition) ? AppLaunchOrigin.Taskbar : AppLaunchOrigin.Unkown;
			}

			return origin;
		}

		private bool IsLaunchedByShortcutKey()
		{
			return Environment.GetCommandLineArgs().Contains("/lsk");
		}

		private bool IsLaunchedFromTaskTray()
		{
			return Environment.GetCommandLineArgs().Contains("/ltt");
		}

		private bool IsLaunchedFromReplayNotification()
		{
			return Environment.GetCommandLineArgs().Contains("/lrn");
		}

		/// <summary>
		/// When the working area equals the full bounds, the first branch matches with height 0.
		/// Rectangle.Contains is never true for that empty rectangle, so Guess yields Unkown.
		/// </summary>
		private Rectangle? FindTaskbarRectangle()
		{
			var fullScreenSize = Screen.PrimaryScreen.Bounds;
			var desktopSize = Screen.PrimaryScreen.WorkingArea;

			// Find rectangle of the taskbar

			// If three edges of the screen match the working area,
			// we can deduce the position and size of the taskbar.
			if (fullScreenSize.Top == desktopSize.Top && fullScreenSize.Left == desktopSize.Left
				&& fullScreenSize.Right == desktopSize.Right)
			{
				// Bottom
				return new Rectangle(
					desktopSize.Left,
					desktopSize.Bottom,
					desktopSize.Width,
					fullScreenSize.Height - desktopSize.Height);
			}

			// Right
			if (fullScreenSize.Left == desktopSize.Left && fullScreenSize.Top == desktopSize.Top
				&& fullScreenSize.Bottom == desktopSize.Bottom)
			{
				return new Rectangle(
					desktopSize.Right,
					desktopSize.Top,
					fullScreenSize.Width - desktopSize.Width,
					desktopSize.Height);
			}

			// Top
			if (fullScreenSize.Bottom == desktopSize.Bottom && fullScreenSize.Left == desktopSize.Left
				&& fullScreenSize.Right == desktopSize.Right)
			{
				return new Rectangle(
					fullScreenSize.Left,
					fullScreenSize.Top,
					desktopSize.Width,
					fullScreenSize.Height - desktopSize.Height);
			}

			// Left
			if (fullScreenSize.Right == desktopSize.Right && fullScreenSize.Top == desktopSize.Top
				&& fullScreenSize.Bottom == desktopSize.Bottom)
			{
				return new Rectangle(
					fullScreenSize.Left,
					fullScreenSize.Top,
					fullScreenSize.Width - desktopSize.Width,
					desktopSize.Height);
			}

			// Reached when no three edges of the working area coincide with the screen bounds.
			return null;
		}
	}
}
