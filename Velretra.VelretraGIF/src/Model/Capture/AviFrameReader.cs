/*
 * Walks the RIFF chunks of an AVI file and returns the payload of every 00dc chunk, one JPEG frame
 * each, in file order. LIST headers are stepped into rather than skipped, so chunks nested inside
 * them are reached.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Velretra.VelretraGIF.Model.Capture
{
    /// <summary>
    /// MotionJpegWriter が書いた AVI から、ビデオストリームのフレーム（JPEG）を順に取り出す
    /// </summary>
    internal static class AviFrameReader
    {
        public static List<byte[]> ReadFrames(string aviFilePath)
        {
            var frames = new List<byte[]>();
            using (var reader = new BinaryReader(File.OpenRead(aviFilePath)))
            {
                reader.BaseStream.Position = 12; // "RIFF" size "AVI "
                // Stops once fewer than 8 bytes remain, which is too few for a chunk id and
                // length.
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    var size = reader.ReadInt32();
                    if (id == "LIST")
                    {
                        // LIST の中身へ入る（movi の中のチャンクを読むため）
                        reader.ReadBytes(4);
                        continue;
                    }
                    if (id == "00dc")
                    {
                        frames.Add(reader.ReadBytes(size));
                    }
                    else
                    {
                        reader.BaseStream.Position += size;
                    }
                    // Chunks are padded to even length, so a 1001-byte frame is followed by one
                    // pad byte, skipped here.
                    reader.BaseStream.Position += size % 2;
                }
            }
            return frames;
        }
    }
}
