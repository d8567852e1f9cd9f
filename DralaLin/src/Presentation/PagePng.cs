/*
 * Reads a PNG file into a flat array of RGBA bytes, four per pixel, row after row with no padding.
 * Read checks the signature, walks the chunks to take the size from IHDR, and joins every IDAT
 * body into one zlib stream until IEND. It then inflates that stream and undoes each row's filter
 * with Unfilter, which needs the row above already restored. Any other format, a file cut short or
 * an unknown filter raises InvalidDataException.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace DralaLin.Presentation
{
    // A reader for 8-bit RGBA PNG pages without interlacing.
    internal static class PagePng
    {
        /// <summary>
        /// Texels holds Width × Height × 4 bytes in R, G, B, A order, with the top row first.
        /// </summary>
        internal readonly record struct Page(int Width, int Height, byte[] Texels)
        {
            public int Width { get; init; } = Width;

            public int Height { get; init; } = Height;

            public byte[] Texels { get; init; } = Texels;
        }

        // The eight bytes every PNG file starts with.
        private static ReadOnlySpan<byte> Signature => [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

        public static Page Read(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);

            if (bytes.Length < 8 || !bytes.AsSpan(0, 8).SequenceEqual(Signature))
            {
                throw new InvalidDataException($"{path} is not a PNG.");
            }

            int wide = 0, high = 0;
            using var packed = new MemoryStream();

            // Each chunk is a 4-byte big-endian length, a 4-byte tag, the body and a 4-byte CRC,
            // which is why 12 is added to the length. The CRC is stepped over without being read.
            for (int at = 8; at + 12 <= bytes.Length;)
            {
                int length = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(at));

                if (length < 0 || at + 12 + length > bytes.Length)
                {
                    throw new InvalidDataException($"{path} is cut short.");
                }

                ReadOnlySpan<byte> tag = bytes.AsSpan(at + 4, 4);
                ReadOnlySpan<byte> body = bytes.AsSpan(at + 8, length);

                if (tag.SequenceEqual("IHDR"u8))
                {
                    wide = BinaryPrimitives.ReadInt32BigEndian(body);
                    high = BinaryPrimitives.ReadInt32BigEndian(body[4..]);

                    // The header bytes after width and height must be bit depth 8, colour type 6
                    // (RGBA), and compression, filter method and interlace all 0.
                    if (body[8] != 8 || body[9] != 6 || body[10] != 0 || body[11] != 0 || body[12] != 0)
                    {
                        throw new InvalidDataException($"{path} is not an 8-bit RGBA PNG without interlacing.");
                    }
                }
                else if (tag.SequenceEqual("IDAT"u8))
                {
                    // Image data may be split over several IDAT chunks; their bodies are joined in
                    // order, because together they form a single zlib stream.
                    packed.Write(body);
                }
                else if (tag.SequenceEqual("IEND"u8))
                {
                    // Chunks after IEND are ignored, and unknown chunk types before it are
                    // skipped.
                    break;
                }

                at += 12 + length;
            }

            // A file with no IHDR leaves both sizes at 0 and ends here.
            if (wide <= 0 || high <= 0)
            {
                throw new InvalidDataException($"{path} has no picture.");
            }

            int stride = wide * 4;

            // Each inflated row starts with one filter-type byte: a page 3 pixels wide has rows of
            // 12 + 1 = 13 bytes.
            var folded = GC.AllocateUninitializedArray<byte>((stride + 1) * high);

            packed.Position = 0;

            using (var zlib = new ZLibStream(packed, CompressionMode.Decompress))
            {
                // ReadExactly throws if the stream inflates to fewer bytes than the header's size
                // needs.
                zlib.ReadExactly(folded);
            }

            var flat = GC.AllocateUninitializedArray<byte>(stride * high);

            for (int rowAt = 0; rowAt < high; rowAt++)
            {
                // Rows are restored top to bottom because each filter may refer to the finished
                // row above; the first row gets an empty span, which Unfilter treats as zeros.
                Unfilter(folded[rowAt * (stride + 1)], folded.AsSpan(rowAt * (stride + 1) + 1, stride), rowAt == 0 ? ReadOnlySpan<byte>.Empty : flat.AsSpan((rowAt - 1) * stride, stride), flat.AsSpan(rowAt * stride, stride), path);
            }

            return new Page(wide, high, flat);
        }

        // https://www.w3.org/TR/PNG/#9Filters
        private static void Unfilter(byte filter, ReadOnlySpan<byte> line, ReadOnlySpan<byte> above, Span<byte> row, string path)
        {
            // Byte arithmetic wraps modulo 256, as the filters require; the neighbour to the left
            // is 4 bytes back, one whole pixel.
            bool top = above.IsEmpty;

            switch (filter)
            {
                case 0:
                    line.CopyTo(row);
                    break;

                case 1:
                    for (int at = 0; at < line.Length; at++)
                    {
                        row[at] = (byte)(line[at] + (at >= 4 ? row[at - 4] : 0));
                    }
                    break;

                case 2:
                    for (int at = 0; at < line.Length; at++)
                    {
                        row[at] = (byte)(line[at] + (top ? 0 : above[at]));
                    }
                    break;

                // The average rounds down: a left of 200 and an above of 101 add 150.
                case 3:
                    for (int at = 0; at < line.Length; at++)
                    {
                        row[at] = (byte)(line[at] + ((at >= 4 ? row[at - 4] : 0) + (top ? 0 : above[at])) / 2);
                    }
                    break;

                case 4:
                    for (int at = 0; at < line.Length; at++)
                    {
                        int left = at >= 4 ? row[at - 4] : 0;
                        int up = top ? 0 : above[at];
                        int upLeft = at < 4 || top ? 0 : above[at - 4];

                        int guess = left + up - upLeft;
                        int nearLeft = Math.Abs(guess - left);
                        int nearUp = Math.Abs(guess - up);
                        int nearUpLeft = Math.Abs(guess - upLeft);
                        // Ties prefer left, then up, then up-left. With a left of 10, an up of 20
                        // and an up-left of 15, the guess is 15 and its distances are 5, 5 and 0,
                        // so the up-left value 15 is added.
                        int nearest = nearLeft <= nearUp && nearLeft <= nearUpLeft ? left : nearUp <= nearUpLeft ? up : upLeft;

                        row[at] = (byte)(line[at] + nearest);
                    }
                    break;

                default:
                    throw new InvalidDataException($"{path} has a row with an unknown filter.");
            }
        }
    }
}
