/*
 * Moves whole frames over a network stream. Reads fill a buffer to an exact count and report a
 * closed or disposed stream as -1. WriteFrame builds the five-byte header plus body that the
 * server's reader expects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Remoting
{
    public static class TransportHelper
    {
        /// <summary>
        /// The longest frame read: a longer length in a header is taken as a broken or hostile stream
        /// </summary>
        public const int MaxFrameLength = 16 * 1024 * 1024;

        [DebuggerStepThrough]
        public static async Task<int> ReadBytesAsync(NetworkStream stream, byte[] buffer, int count)
        {
            // Network reads may return fewer bytes than asked for, so this loops; for 5 bytes
            // arriving as 3 then 2, it returns 5.
            int offset = 0;
            int remaining = count;
            while (remaining > 0)
            {
                int read;
                // An IOException is not caught here and reaches the caller.
                try
                {
                    read = await stream.ReadAsync(buffer, offset, remaining).ConfigureAwait(false);
                    // A zero-byte read means the peer closed the connection.
                    if (read <= 0)
                        return -1;
                }
                catch (System.ObjectDisposedException)
                {
                    return -1;
                }
                catch (System.InvalidOperationException)
                {
                    return -1;
                }
                

                remaining -= read;
                offset += read;
            }
            return count;
        }

        /// <summary>
        /// Blocking twin of ReadBytesAsync with the same return rules.
        /// </summary>
        public static int ReadBytes(NetworkStream stream, byte[] buffer, int count)
        {
            try
            {
                int offset = 0;
                int remaining = count;
                while (remaining > 0)
                {
                    var read = stream.Read(buffer, offset, remaining);
                    if (read <= 0)
                        return -1;

                    remaining -= read;
                    offset += read;
                }
                return count;
            }
            catch (System.ObjectDisposedException)
            {
                return -1;
            }
            catch (System.InvalidOperationException)
            {
                return -1;
            }

        }

        /// <summary>
        /// Writes one frame: the directive byte, four bytes of length, then the bytes (none when null)
        /// </summary>
        public static void WriteFrame(Stream stream, TransportDirective directive, byte[] bytes)
        {
            var length = bytes?.Length ?? 0;
            var frame = new byte[5 + length];
            frame[0] = (byte)directive;
            // The length uses the machine's byte order through BitConverter, matching how the
            // reader decodes it; a Handshake frame with a null body is 01 00 00 00 00.
            BitConverter.GetBytes(length).CopyTo(frame, 1);
            bytes?.CopyTo(frame, 5);
            // The whole frame goes out in a single Write call.
            stream.Write(frame, 0, frame.Length);
        }
    }
}
