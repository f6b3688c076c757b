/*
 * Routed event arguments that carry a selected rectangle as integer left, top, width and height
 * values, plus separate X and Y scale factors; every value is set once in the constructor and is
 * read-only to handlers.
 */
using System.Windows;

namespace Velretra.VelretraGIF.UI.Capture
{
	public class AreaSelectedRoutedEventArgs : RoutedEventArgs
	{
		public int LeftPhysical { get; private set; }
		public int TopPhysical { get; private set; }
		public int WidthPhysical { get; private set; }
		public int HeightPhysical { get; private set; }

		public double ScaleX { get; private set; }
		public double ScaleY { get; private set; }

		/// <summary>
		/// Values are stored exactly as given, so zero or negative sizes pass through unchecked.
		/// </summary>
		public AreaSelectedRoutedEventArgs(RoutedEvent revent, int left, int top, int width, int height,
			double scaleX, double scaleY)
			: base(revent)
		{
			this.LeftPhysical = left;
			this.TopPhysical = top;
			this.WidthPhysical = width;
			this.HeightPhysical = height;

			this.ScaleX = scaleX;
			this.ScaleY = scaleY;
		}
	}
}
