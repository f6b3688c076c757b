/*
 * Two-way binding converter between RecordingState and RecorderControl.State, mapping the four
 * members of the same name one to one in each direction. Any member outside those four throws, so
 * adding a state to either enum needs a matching case in both methods.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Velretra.VelretraGIF.UI.Capture;

namespace Velretra.VelretraGIF.UI.Converters
{
	[ValueConversion(typeof(RecordingState), typeof(RecorderControl.State))]
	public class RecordingStateConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Unboxing throws if the bound value is null or not a RecordingState, so the binding
			// source must always supply one.
			var recordingState = (RecordingState)value;

			switch (recordingState)
			{
				case RecordingState.Recording:
					return RecorderControl.State.Recording;
				case RecordingState.Pausing:
					return RecorderControl.State.Pausing;
				case RecordingState.Paused:
					return RecorderControl.State.Paused;
				case RecordingState.Cancelling:
					return RecorderControl.State.Cancelling;
				// Reached for any RecordingState other than Recording, Pausing, Paused or
				// Cancelling.
				default:
					throw new NotImplementedException();
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The same unboxing rule applies in reverse: value must be a RecorderControl.State.
			var recorderState = (RecorderControl.State)value;

			switch (recorderState)
			{
				case RecorderControl.State.Recording:
					return RecordingState.Recording;
				case RecorderControl.State.Pausing:
					return RecordingState.Pausing;
				case RecorderControl.State.Paused:
					return RecordingState.Paused;
				case RecorderControl.State.Cancelling:
					return RecordingState.Cancelling;
				default:
					throw new NotImplementedException();
			}
		}
	}
}
