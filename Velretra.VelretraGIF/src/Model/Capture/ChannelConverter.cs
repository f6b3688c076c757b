/*
 * Turns a buffered block of raw audio into a two-channel wave provider. Stereo sources pass
 * straight through, and mono is copied to both sides at doubled volume. Other layouts must be IEEE
 * float: they are split into one mono reader per channel, summed with weights into a left and a
 * right mixer, and interleaved back into stereo.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Collections.Generic;
using System.IO;

namespace Velretra.VelretraGIF.Model.Capture
{
    public class ChannelConverter
    {
        /// <summary>
        /// Amplitude factor of about -3 dB, since 20 × log10(0.707) ≈ -3.01, so each side channel
        /// adds at roughly half power.
        /// </summary>
        private const float Minus3Db = 0.707f;

        public IWaveProvider CreateStereoWaveProvider(MemoryStream sourceStream, WaveFormat sourceFormat)
        {
            sourceStream.Position = 0;
            // already 2 channels, just pass straight through
            if (sourceFormat.Channels == 2)
            {
                return new RawSourceWaveStream(sourceStream, sourceFormat);
            }

            // mono source
            if (sourceFormat.Channels == 1)
            {
                var volumeSampleProvider = new MonoToStereoSampleProvider(new RawSourceWaveStream(sourceStream, sourceFormat).ToSampleProvider()) { LeftVolume = 2.0f, RightVolume = 2.0f };
                return volumeSampleProvider.ToWaveProvider();
            }

            // Both mixers are built before the channel count is checked, so any source other than
            // mono or stereo throws here unless it is IEEE float.
            var output1 = this.CreateOutputMixingSampleProvider(sourceFormat);
            var output2 = this.CreateOutputMixingSampleProvider(sourceFormat);
            // configure a matrix for 8 channels here:
            if (sourceFormat.Channels == 8)
            {
                List<IWaveProvider> inputs = CreateChannelWaveProviders(sourceStream, sourceFormat);
                /// left audio in output 1
                output1.AddInputWithVolume(inputs[0], 1.00f);
                output1.AddInputWithVolume(inputs[2], Minus3Db);
                output1.AddInputWithVolume(inputs[4], Minus3Db);
                output1.AddInputWithVolume(inputs[6], Minus3Db);
                // A fresh set of readers is made for the right side because each reader has its
                // own position; sharing channel 2's reader between both mixers would make each
                // consume part of the same stream.
                inputs = CreateChannelWaveProviders(sourceStream, sourceFormat);
                /// right audio in output 2
                output2.AddInputWithVolume(inputs[1], 1.00f);
                output2.AddInputWithVolume(inputs[2], Minus3Db);
                output2.AddInputWithVolume(inputs[5], Minus3Db);
                output2.AddInputWithVolume(inputs[7], Minus3Db);
            }
            else if (sourceFormat.Channels == 6)
            {
                List<IWaveProvider> inputs = CreateChannelWaveProviders(sourceStream, sourceFormat);
                // left audio
                output1.AddInputWithVolume(inputs[0], 1.0f);
                output1.AddInputWithVolume(inputs[2], Minus3Db);
                output1.AddInputWithVolume(inputs[4], Minus3Db);
                inputs = CreateChannelWaveProviders(sourceStream, sourceFormat);
                //right audio
                output2.AddInputWithVolume(inputs[1], 1.0f);
                output2.AddInputWithVolume(inputs[2], Minus3Db);
                output2.AddInputWithVolume(inputs[5], Minus3Db);
            }
            else
            {
                // Any other count, such as 4, keeps only channels 0 and 1 as left and right and
                // drops the rest.
                List<IWaveProvider> inputs = CreateChannelWaveProviders(sourceStream, sourceFormat);
                // left audio
                output1.AddMixerInput(inputs[0]);
                // right audio
                output2.AddMixerInput(inputs[1]);
            }

            // Interleaves the mixers: mixer 1 goes to output 0 (left) and mixer 2 to output 1
            // (right).
            var multiplexingProvider = new MultiplexingWaveProvider(
                new IWaveProvider[] { output1.ToWaveProvider(), output2.ToWaveProvider() },
                2);
            multiplexingProvider.ConnectInputToOutput(0, 0);
            multiplexingProvider.ConnectInputToOutput(1, 1);
            return multiplexingProvider;
        }

        private List<IWaveProvider> CreateChannelWaveProviders(MemoryStream sourceStream, WaveFormat sourceFormat)
        {
            var waveProviders = new List<IWaveProvider>();
            for (int i = 0; i < sourceFormat.Channels; i++)
            {
                // Each reader gets its own read-only MemoryStream over the shared array, bounded
                // by Length because GetBuffer can return unused capacity past the data.
                var source = new RawSourceWaveStream(new MemoryStream(sourceStream.GetBuffer(), 0, (int)sourceStream.Length, false), sourceFormat);
                var waveProvider = new MultiplexingWaveProvider(new IWaveProvider[] { source }, 1);
                // Routes source channel i alone to the single output; for example, i = 5 of a
                // 6-channel source gives a mono provider of that channel.
                waveProvider.ConnectInputToOutput(i, 0);
                waveProviders.Add(waveProvider);
            }

            return waveProviders;
        }

        private MixingSampleProvider CreateOutputMixingSampleProvider(WaveFormat sourceFormat)
        {
            if (sourceFormat.Encoding != WaveFormatEncoding.IeeeFloat)
            {
                throw new System.ArgumentException($"Only IEEE float format is supported. sourceFormat.Encoding = {sourceFormat.Encoding}");
            }

            // Mixer inputs must match this mono float format at the source rate, which every
            // single-channel reader of a float source does.
            return new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(sourceFormat.SampleRate, 1));
        }
    }

    static class MixingSampleProviderExtensions
    {
        /// <summary>
        /// Scales every sample of the input by volume before it is summed, so 1.0 leaves it
        /// unchanged.
        /// </summary>
        internal static void AddInputWithVolume(this MixingSampleProvider mixingProvider, IWaveProvider waveProvider, float volume)
        {
            mixingProvider.AddMixerInput(
                new VolumeSampleProvider(waveProvider.ToSampleProvider()) { Volume = volume });
        }
    }
}
