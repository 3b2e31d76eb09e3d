using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Remoting
{
    public static class TransportHelper
    {
        [DebuggerStepThrough]
        public static async Task<int> ReadBytesAsync(NetworkStream stream, byte[] buffer, int count)
        {
            int offset = 0;
            int remaining = count;
            while (remaining > 0)
            {
                int read;
                try
                {
                    read = await stream.ReadAsync(buffer, offset, remaining).ConfigureAwait(false);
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
    }
}
