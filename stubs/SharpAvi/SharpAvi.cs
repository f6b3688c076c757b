// Stand-in for the SharpAvi library, written here from its caller (MotionJpegWriter): only the members that it calls.
// AviWriter writes a plain AVI (RIFF) file with one video stream of the frames it is given (MJPEG here) and an idx1 index.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SharpAvi
{
    public struct FourCC
    {
        private readonly string _value;

        public FourCC(string value)
        {
            _value = value;
        }

        public override string ToString() => _value;
    }

    public static class KnownFourCCs
    {
        public static class Codecs
        {
            public static readonly FourCC MotionJpeg = new FourCC("MJPG");
        }
    }

    public enum BitsPerPixel
    {
        Bpp24 = 24,
        Bpp32 = 32
    }
}

namespace SharpAvi.Output
{
    public interface IAviVideoStream
    {
        FourCC Codec { get; set; }
        void WriteFrame(bool isKeyFrame, byte[] frameData, int startIndex, int count);
    }

    public class AviWriter : IDisposable
    {
        private const int AviIndexKeyFrame = 0x10;
        private const int AviHasIndex = 0x10;

        private readonly BinaryWriter _writer;
        private readonly List<(int offset, int size, bool isKeyFrame)> _index = new List<(int, int, bool)>();
        private VideoStream _stream;
        private long _riffSizePosition;
        private long _moviSizePosition;
        private long _moviStart;
        private long _framePositionsStart;
        private int _maxFrameSize;

        public decimal FramesPerSecond { get; set; } = 1;

        public AviWriter(string fileName)
        {
            _writer = new BinaryWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write));
        }

        /// <summary>
        /// Each call replaces the single stream this stub keeps, and nothing stops a call after
        /// frames have been written. The real SharpAvi AviWriter holds several streams and throws
        /// once writing has begun.
        /// </summary>
        public IAviVideoStream AddVideoStream(int width, int height, BitsPerPixel bitsPerPixel)
        {
            _stream = new VideoStream(this, width, height, bitsPerPixel);
            return _stream;
        }

        private void WriteFrame(bool isKeyFrame, byte[] frameData, int startIndex, int count)
        {
            if (_moviStart == 0)
            {
                WriteHeaders();
            }
            _index.Add(((int)(_writer.BaseStream.Position - _moviStart), count, isKeyFrame));
            _maxFrameSize = Math.Max(_maxFrameSize, count);
            WriteFourCC("00dc");
            _writer.Write(count);
            _writer.Write(frameData, startIndex, count);
            if (count % 2 == 1)
            {
                _writer.Write((byte)0);
            }
        }

        /// <summary>
        /// This stub writes only a plain RIFF file with an idx1 index, and it keeps sizes and
        /// offsets as 32-bit ints. The real SharpAvi writes OpenDML (AVI 2.0) indexes and further
        /// RIFF parts for large files.
        /// </summary>
        private void WriteHeaders()
        {
            var rate = (int)Math.Round(FramesPerSecond * 1000);
            WriteFourCC("RIFF");
            _riffSizePosition = _writer.BaseStream.Position;
            _writer.Write(0);
            WriteFourCC("AVI ");

            WriteFourCC("LIST");
            _writer.Write(4 + 8 + 56 + 8 + 4 + 8 + 56 + 8 + 40);
            WriteFourCC("hdrl");
            WriteFourCC("avih");
            _writer.Write(56);
            _writer.Write(rate > 0 ? (int)(1000000000L / rate) : 0);
            _writer.Write(0);
            _writer.Write(0);
            _writer.Write(AviHasIndex);
            _framePositionsStart = _writer.BaseStream.Position;
            _writer.Write(0); // total frames
            _writer.Write(0);
            _writer.Write(1);
            _writer.Write(0); // suggested buffer size
            _writer.Write(_stream.Width);
            _writer.Write(_stream.Height);
            _writer.Write(new byte[16]);

            WriteFourCC("LIST");
            _writer.Write(4 + 8 + 56 + 8 + 40);
            WriteFourCC("strl");
            WriteFourCC("strh");
            _writer.Write(56);
            WriteFourCC("vids");
            WriteFourCC(_stream.Codec.ToString() ?? "\0\0\0\0");
            _writer.Write(0);
            _writer.Write((short)0);
            _writer.Write((short)0);
            _writer.Write(0);
            _writer.Write(1000); // scale
            _writer.Write(rate); // rate
            _writer.Write(0);
            _writer.Write(0); // length
            _writer.Write(0); // suggested buffer size
            _writer.Write(-1);
            _writer.Write(0);
            _writer.Write((short)0);
            _writer.Write((short)0);
            _writer.Write((short)_stream.Width);
            _writer.Write((short)_stream.Height);

            WriteFourCC("strf");
            _writer.Write(40);
            _writer.Write(40);
            _writer.Write(_stream.Width);
            _writer.Write(_stream.Height);
            _writer.Write((short)1);
            _writer.Write((short)_stream.BitsPerPixel);
            WriteFourCC(_stream.Codec.ToString() ?? "\0\0\0\0");
            _writer.Write(_stream.Width * _stream.Height * (int)_stream.BitsPerPixel / 8);
            _writer.Write(new byte[16]);

            WriteFourCC("LIST");
            _moviSizePosition = _writer.BaseStream.Position;
            _writer.Write(0);
            _moviStart = _writer.BaseStream.Position;
            WriteFourCC("movi");
        }

        public void Dispose()
        {
            if (_stream != null && _moviStart == 0)
            {
                WriteHeaders();
            }
            if (_moviStart != 0)
            {
                var moviEnd = _writer.BaseStream.Position;
                WriteFourCC("idx1");
                _writer.Write(_index.Count * 16);
                foreach (var (offset, size, isKeyFrame) in _index)
                {
                    WriteFourCC("00dc");
                    _writer.Write(isKeyFrame ? AviIndexKeyFrame : 0);
                    _writer.Write(offset);
                    _writer.Write(size);
                }
                var end = _writer.BaseStream.Position;

                Patch(_riffSizePosition, (int)(end - _riffSizePosition - 4));
                Patch(_moviSizePosition, (int)(moviEnd - _moviStart));
                Patch(_framePositionsStart, _index.Count);
                Patch(_framePositionsStart + 12, _maxFrameSize);
                // strh: dwLength and dwSuggestedBufferSize
                Patch(_framePositionsStart + 92, _index.Count);
                Patch(_framePositionsStart + 96, _maxFrameSize);
            }
            _writer.Dispose();
        }

        private void Patch(long position, int value)
        {
            _writer.BaseStream.Position = position;
            _writer.Write(value);
            _writer.BaseStream.Position = _writer.BaseStream.Length;
        }

        private void WriteFourCC(string fourCC)
        {
            _writer.Write(Encoding.ASCII.GetBytes(fourCC.PadRight(4).Substring(0, 4)));
        }

        private class VideoStream : IAviVideoStream
        {
            private readonly AviWriter _owner;

            public int Width { get; }
            public int Height { get; }
            public BitsPerPixel BitsPerPixel { get; }
            public FourCC Codec { get; set; }

            public VideoStream(AviWriter owner, int width, int height, BitsPerPixel bitsPerPixel)
            {
                _owner = owner;
                Width = width;
                Height = height;
                BitsPerPixel = bitsPerPixel;
            }

            public void WriteFrame(bool isKeyFrame, byte[] frameData, int startIndex, int count)
            {
                _owner.WriteFrame(isKeyFrame, frameData, startIndex, count);
            }
        }
    }
}
