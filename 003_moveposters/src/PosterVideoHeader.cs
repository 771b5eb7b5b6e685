/*
 * Reads the pixel width and height of an MP4's video track without decoding any media. TryReadSize
 * walks the file's top-level boxes until it finds moov, loads that box's payload into memory and
 * hands it to ParseMovie. ParseMovie scans the trak boxes, keeps those that IsVideoTrack accepts,
 * and takes the size from each one's tkhd box. NextBox and FindChild walk boxes inside a byte
 * range, and the big-endian readers decode sizes and fields. Any failure, including an exception,
 * returns false with both outputs at zero.
 */
using System;
using System.IO;
using System.Text;

namespace moveposters
{
    // Minimal MP4 header reader: finds the video track's dimensions in the moov box.
    internal static class PosterVideoHeader
    {
        // The cap guards against corrupt input allocating huge buffers.
        private const long MaxHeaderBytes = 64L * 1024 * 1024;

        internal static bool TryReadSize(string path, out int width, out int height)
        {
            width = 0;
            height = 0;

            try
            {
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (FileStream stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long length = stream.Length;
                    long offset = 0;
                    byte[] head = new byte[16];

                    // Each pass reads one 8-byte box header, a 32-bit size followed by a
                    // four-character type; the loop ends once fewer than 8 bytes remain.
                    while (offset + 8 <= length)
                    {
                        stream.Position = offset;
                        if (stream.Read(head, 0, 8) < 8)
                        {
                            return false;
                        }

                        long size = ReadUInt32(head, 0);
                        string type = Encoding.ASCII.GetString(head, 4, 4);
                        int headerSize = 8;

                        // A size of 1 means a 64-bit size follows the type, so the header grows to
                        // 16 bytes.
                        if (size == 1)
                        {
                            if (stream.Read(head, 8, 8) < 8)
                            {
                                return false;
                            }

                            size = (long)ReadUInt64(head, 8);
                            headerSize = 16;
                        }
                        else if (size == 0)
                        {
                            // Box runs to the end of the file.
                            size = length - offset;
                        }

                        // A size smaller than its own header would stop offset from advancing, so
                        // such input is rejected.
                        if (size < headerSize)
                        {
                            return false;
                        }

                        if (type == "moov")
                        {
                            long payloadLength = size - headerSize;
                            // The payload must be non-empty, within the 64 MiB cap and entirely
                            // inside the file; the cap also keeps the int cast in the read loop in
                            // range.
                            if (payloadLength <= 0 || payloadLength > MaxHeaderBytes
                                || offset + size > length)
                            {
                                return false;
                            }

                            byte[] moov = new byte[payloadLength];
                            stream.Position = offset + headerSize;
                            int filled = 0;
                            // Stream.Read may return fewer bytes than requested, so reading
                            // repeats until the buffer is full; a zero return means the file ended
                            // early.
                            while (filled < payloadLength)
                            {
                                int read = stream.Read(
                                    moov, filled, (int)payloadLength - filled);
                                if (read <= 0)
                                {
                                    return false;
                                }

                                filled += read;
                            }

                            return ParseMovie(moov, out width, out height);
                        }

                        // Any box other than moov is skipped whole by jumping past its declared
                        // size.
                        offset += size;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        private static bool ParseMovie(byte[] data, out int width, out int height)
        {
            width = 0;
            height = 0;

            int position = 0;
            string type;
            int start;
            int end;

            // Only direct children of moov are visited; a malformed box ends the walk.
            while (NextBox(data, ref position, data.Length, out type, out start, out end))
            {
                if (type != "trak")
                {
                    continue;
                }

                if (!IsVideoTrack(data, start, end))
                {
                    continue;
                }

                int tkhd;
                int tkhdEnd;
                if (!FindChild(data, start, end, "tkhd", out tkhd, out tkhdEnd))
                {
                    continue;
                }

                // Width and height are the last two fields, 16.16 fixed point.
                if (tkhdEnd - tkhd < 84)
                {
                    continue;
                }

                // Width and height sit in the last eight bytes of tkhd; shifting right by 16 keeps
                // the integer part, so a stored 0x07800000 gives 1920.
                int w = (int)(ReadUInt32(data, tkhdEnd - 8) >> 16);
                int h = (int)(ReadUInt32(data, tkhdEnd - 4) >> 16);
                // A track reporting a zero dimension is passed over and the search moves on to the
                // next trak.
                if (w > 0 && h > 0)
                {
                    width = w;
                    height = h;
                    return true;
                }
            }

            return false;
        }

        private static bool IsVideoTrack(byte[] data, int start, int end)
        {
            int mdia;
            int mdiaEnd;
            if (!FindChild(data, start, end, "mdia", out mdia, out mdiaEnd))
            {
                return false;
            }

            int hdlr;
            int hdlrEnd;
            // The handler type is read at offset 8, so hdlr needs at least 12 payload bytes.
            if (!FindChild(data, mdia, mdiaEnd, "hdlr", out hdlr, out hdlrEnd) || hdlrEnd - hdlr < 12)
            {
                return false;
            }

            // version/flags (4), pre_defined (4), handler_type (4).
            return Encoding.ASCII.GetString(data, hdlr + 8, 4) == "vide";
        }

        private static bool FindChild(
            byte[] data, int start, int end, string wanted, out int childStart, out int childEnd)
        {
            int position = start;
            string type;
            // Only boxes directly inside the range are compared; deeper nesting is not searched.
            while (NextBox(data, ref position, end, out type, out childStart, out childEnd))
            {
                if (type == wanted)
                {
                    return true;
                }
            }

            childStart = 0;
            childEnd = 0;
            return false;
        }

        private static bool NextBox(
            byte[] data, ref int position, int end, out string type, out int payloadStart, out int payloadEnd)
        {
            type = "";
            payloadStart = 0;
            payloadEnd = 0;

            // At least 8 bytes are needed for the size and type fields.
            if (position + 8 > end)
            {
                return false;
            }

            long size = ReadUInt32(data, position);
            type = Encoding.ASCII.GetString(data, position + 4, 4);
            int headerSize = 8;

            if (size == 1)
            {
                if (position + 16 > end)
                {
                    return false;
                }

                size = (long)ReadUInt64(data, position + 8);
                headerSize = 16;
            }
            else if (size == 0)
            {
                // A size of 0 extends the box to the end of the enclosing range.
                size = end - position;
            }

            // Rejecting boxes that are smaller than their header or run past end keeps payloadEnd
            // within end, so the int cast below cannot overflow.
            if (size < headerSize || position + size > end)
            {
                return false;
            }

            payloadStart = position + headerSize;
            payloadEnd = (int)(position + size);
            // Moving position to the end of this box makes the next call read its next sibling.
            position = payloadEnd;
            return true;
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            // MP4 integers are big-endian, so the first byte is the most significant.
            return ((uint)data[offset] << 24)
                | ((uint)data[offset + 1] << 16)
                | ((uint)data[offset + 2] << 8)
                | data[offset + 3];
        }

        private static ulong ReadUInt64(byte[] data, int offset)
        {
            // The first four bytes supply the high 32 bits.
            return ((ulong)ReadUInt32(data, offset) << 32) | ReadUInt32(data, offset + 4);
        }
    }
}
