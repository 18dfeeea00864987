/*
 * Reads the current UTC time from the time.nist.gov server over SNTP and falls back to the
 * machine's UTC clock whenever any step fails. Now is the entry point. With IS_STATIC false it
 * queries the server on every call; with IS_STATIC true the static constructor fetches the time
 * once into m_UtcNow, and Now returns that stored value in local time. GetNetworkTime resolves the
 * host and sends a 48-byte client request over UDP. It retries until a reply arrives or the
 * attempt timeout passes, then converts the reply's transmit timestamp.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
namespace BrareRa.Licensing
{
    /// <summary>
    /// Copied from https://stackoverflow.com/questions/1193955/how-to-query-an-ntp-server-using-c
    /// Retrieves time from time.nist.gov everytime NetworkTime.Now is called.
    /// </summary>
    internal static class NetworkTime_Static
    {
        const bool IS_STATIC = false;
        const Int32 SOCKET_RECEIVE_TIMEOUT = 100; // 100 ms   (reasonable value is between 50 ms and 200 ms)
        const Int32 ATTEMPT_TIMEOUT = 1000; // if NIST fails to respond in 1 second, fallback to local time.

        const bool DEBUG = false;
        const string EVENTLOG_SOURCE = "AutoMate Licensing";

        static DateTime m_UtcNow;

        static NetworkTime_Static()
        {
            if (IS_STATIC)
                m_UtcNow = GetNetworkTime();
        }

        private static DateTime GetNetworkTime()
        {
            // Any exception below is caught and leaves this local UTC value as the result.
            DateTime result = DateTime.UtcNow;

            byte[] ntpData = new byte[48]; // RFC 2030
            ntpData[0] = 0x1B; //LeapIndicator = 0 (no warning), VersionNum = 3 (IPv4 only), Mode = 3 (Client Mode)

            Socket socket = null;
            Stopwatch stopwatch = new Stopwatch();
            StringBuilder sb = new StringBuilder();
            try
            {
                stopwatch.Restart();
                IPAddress[] addresses = Dns.GetHostEntry("time.nist.gov").AddressList;
                stopwatch.Stop();
                sb.AppendFormat("Part1: {0} ms\r\n", stopwatch.ElapsedMilliseconds);

                stopwatch.Restart();
                // Port 123 is the NTP port. Only the first resolved address is tried, and the
                // socket is IPv4.
                IPEndPoint ipEndPoint = new IPEndPoint(addresses[0], 123);
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Connect(ipEndPoint);
                stopwatch.Stop();
                sb.AppendFormat("Part2: {0} ms\r\n", stopwatch.ElapsedMilliseconds);

                stopwatch.Restart();
                socket.ReceiveTimeout = SOCKET_RECEIVE_TIMEOUT;
                Exception lastException = null;
                // With a 100 ms receive timeout on each try, about ten send-and-receive attempts
                // fit into the one-second window.
                while (stopwatch.ElapsedMilliseconds < ATTEMPT_TIMEOUT)
                {
                    try
                    {
                        socket.Send(ntpData);
                        // The reply overwrites the request in the same 48-byte buffer, and the
                        // parsing below reads that buffer.
                        socket.Receive(ntpData);
                        lastException = null;
                        break;
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                    }
                }
                // Rethrowing passes the last timeout to the outer catch, which then returns the
                // local clock.
                if (lastException != null) throw lastException;
                stopwatch.Stop();
                sb.AppendFormat("Part3: {0} ms\r\n", stopwatch.ElapsedMilliseconds);

                stopwatch.Restart();
                //Offset to get to the "Transmit Timestamp" field (time at which the reply 
                //departed the server for the client, in 64-bit timestamp format."
                const byte serverReplyTime = 40;

                //Get the seconds part
                ulong intPart = BitConverter.ToUInt32(ntpData, serverReplyTime);

                //Get the seconds fraction
                ulong fractPart = BitConverter.ToUInt32(ntpData, serverReplyTime + 4);

                //Convert From big-endian to little-endian
                intPart = SwapEndianness(intPart);
                // BitConverter reads in the machine's byte order, while NTP stores timestamps
                // big-endian.
                fractPart = SwapEndianness(fractPart);

                // Seconds since 1900 are scaled to milliseconds, and the fraction counts units of
                // 1/2^32 second, so a fractPart of 0x80000000 adds 500 ms. Both products stay far
                // below the ulong limit.
                ulong milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);


                //**UTC** time
                result = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((double)milliseconds);
                stopwatch.Stop();
                sb.AppendFormat("Part4: {0} ms\r\n", stopwatch.ElapsedMilliseconds);
            }
            catch(Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.ToString());
            }
            finally
            {
                // Closing in finally releases the socket on success and failure alike.
                if (socket != null)
                    socket.Close();
            }
            return result;
        }

        static uint SwapEndianness(ulong x)
        {
            // Reverses the low four bytes, so 0x11223344 becomes 0x44332211; the masks drop any
            // bits above 32.
            return (uint)(((x & 0x000000ff) << 24) +
                           ((x & 0x0000ff00) << 8) +
                           ((x & 0x00ff0000) >> 8) +
                           ((x & 0xff000000) >> 24));
        }

        public static DateTime Now()
        {
            // The stored path converts to local time, while the network path returns a DateTime of
            // Utc kind.
            if (IS_STATIC)
                return m_UtcNow.ToLocalTime();
            else
                return GetNetworkTime();
        }
    }
}
