/*
 * Checks that the network time call reads the transmit timestamp from a UDP reply on loopback port
 * 123 and converts seconds since 1900 into a UTC DateTime.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BrareRa.Licensing;
using Xunit;

public class NetworkTimeTests
{
    [Fact]
    public void NowReturnsTheServersTransmitTimestamp()
    {
        using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 123)))
        {
            // The server answers one request, replying to the port it came from.
            Task.Run(() =>
            {
                var client = new IPEndPoint(IPAddress.Any, 0);
                server.Receive(ref client);
                var reply = new byte[48];
                // 3900000000 s and a quarter second, big-endian, at the transmit timestamp.
                new byte[] { 0xE8, 0x75, 0x47, 0x00, 0x40, 0x00, 0x00, 0x00 }.CopyTo(reply, 40);
                server.Send(reply, reply.Length, client);
            });
            var expected = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(3900000000).AddMilliseconds(250);
            Assert.Equal(expected, NetworkTime_Static.Now());
        }
    }
}
