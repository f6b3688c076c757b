/*
 * Queries live keyboard state through the Win32 GetAsyncKeyState call.
 */
using System.Runtime.InteropServices;

namespace Velretra.VelretraGIF.UI.Service
{
	public class KeyStateService
	{
		private static class NativeMethods
		{
			[DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
			internal static extern short GetAsyncKeyState(int vKey);
		}

		/// <summary>
		/// The high bit (0x8000) of the returned short is set while the key is currently down;
		/// virtual lets tests substitute results.
		/// </summary>
		public virtual bool IsKeyPressed(int keyCode)
			=> (NativeMethods.GetAsyncKeyState(keyCode) & 0x8000) != 0;

		/// <summary>
		/// True when key code 17 is not held down at the moment of the call.
		/// </summary>
		private bool GetOpenBrowser()
			=> (NativeMethods.GetAsyncKeyState(17) & 0x8000) == 0;
	}
}
