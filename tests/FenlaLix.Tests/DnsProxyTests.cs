using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenlaLix.Services;
using Xunit;

namespace FenlaLix.Tests;

// One class: every test binds the proxy on 127.0.0.1:53 (needs root), so none may run in parallel.
public sealed class DnsProxyTests : IDisposable
{
    /// <summary>
    /// Each fake binds its own loopback port when constructed and starts answering at once, so its
    /// EndPoint is ready for the proxy below.
    /// </summary>
    private readonly FakeUpstream _domestic1 = new(), _domestic2 = new(), _public1 = new(), _public2 = new();
    private readonly ConcurrentQueue<string> _direct = new(), _vpn = new();
    private readonly DnsProxy _proxy;

    public DnsProxyTests()
    {
        _proxy = new DnsProxy
        {
            OnDomesticIp = _direct.Enqueue,
            OnTunnelIp = _vpn.Enqueue,
            DomesticUpstreams = [_domestic1.EndPoint, _domestic2.EndPoint],
            PublicUpstreams = [_public1.EndPoint, _public2.EndPoint],
        };
        // A failed bind makes the constructor throw, so every test fails up front rather than
        // timing out in AskAsync.
        Assert.True(_proxy.Start(), "127.0.0.1:53 could not be bound (root needed)");
    }

    public void Dispose()
    {
        // The proxy goes first, which releases port 53 before the fakes close.
        _proxy.Dispose();
        foreach (var fake in new[] { _domestic1, _domestic2, _public1, _public2 })
            fake.Dispose();
    }

    [Fact]
    public void Start_ReturnsFalseWhilePortIsBound()
    {
        // The second proxy tries the same port while _proxy still holds it.
        using var second = new DnsProxy();
        Assert.False(second.Start());
    }

    [Fact]
    public async Task DomesticDomain_RelaysDomesticAnswer_ReportsDirectIps()
    {
        // Both domestic fakes give the same records, so the result does not depend on which one
        // the proxy asks.
        _domestic1.Ips = _domestic2.Ips = ["198.51.100.1", "198.51.100.2"];

        byte[] resp = await AskAsync("www.baidu.com", 1);

        Assert.Equal(new[] { "198.51.100.1", "198.51.100.2" }, AnswerIps(resp));
        // Order() sorts the strings, so the order in which the callback fired does not matter.
        Assert.Equal(new[] { "198.51.100.1", "198.51.100.2" }, _direct.Order());
        Assert.Empty(_vpn);
        // A zero sum shows that the public list was never queried.
        Assert.Equal(0, _public1.Received + _public2.Received);
    }

    [Fact]
    public async Task OtherDomains_RelayPublicAnswer_ReportOnlyTunnelIps()
    {
        _public1.Ips = _public2.Ips = ["203.0.113.1", "203.0.113.2"];

        Assert.Equal(new[] { "203.0.113.1", "203.0.113.2" }, AnswerIps(await AskAsync("www.youtube.com", 1)));
        Assert.Equal(new[] { "203.0.113.1", "203.0.113.2" }, _vpn.Order());

        _vpn.Clear();
        Assert.Equal(new[] { "203.0.113.1", "203.0.113.2" }, AnswerIps(await AskAsync("example.org", 1)));
        // The public list answers this name too, but no tunnel IPs are reported: only some
        // public-routed names trigger the callback.
        Assert.Empty(_vpn);
        Assert.Empty(_direct);
        Assert.Equal(0, _domestic1.Received + _domestic2.Received);

        // With no tunnel callback set, a tunnel-list query is still answered.
        _proxy.OnTunnelIp = null;
        Assert.Equal(new[] { "203.0.113.1", "203.0.113.2" }, AnswerIps(await AskAsync("www.youtube.com", 1)));
    }

    [Fact]
    public async Task AaaaQuery_GetsEmptyAnswer_WithoutUpstream()
    {
        // Qtype 28 is AAAA. The distinct id 0x4242 lets both echoed header bytes be checked.
        byte[] resp = await AskAsync("www.youtube.com", 28, id: 0x4242);

        Assert.Equal(0x42, resp[0]);
        Assert.Equal(0x42, resp[1]);
        Assert.Equal(0x80, resp[2] & 0x80); // QR
        // The rcode is the low four bits of header byte 3.
        Assert.Equal(0, resp[3] & 0x0f); // NOERROR
        Assert.Empty(AnswerIps(resp));
        // No fake received anything, so the empty reply was built by the proxy itself.
        Assert.Equal(0, _domestic1.Received + _domestic2.Received + _public1.Received + _public2.Received);
    }

    [Fact]
    public async Task Failover_ServfailGivesWayToOther_NxdomainIsRelayed()
    {
        // The good answer comes later, so only failover can pick it.
        _public1.Rcode = 2; // SERVFAIL
        _public2.Ips = ["203.0.113.9"];
        // _public1 answers SERVFAIL at once, and the good answer arrives 300 ms later.
        _public2.Delay = 300;
        byte[] resp = await AskAsync("example.org", 1);
        Assert.Equal(0, resp[3] & 0x0f);
        Assert.Equal(new[] { "203.0.113.9" }, AnswerIps(resp));

        // _public2 still sends rcode 0 with one record. Getting rcode 3 back shows that NXDOMAIN
        // is relayed rather than failed over.
        _public1.Rcode = 3; // NXDOMAIN
        resp = await AskAsync("nothing.example", 1);
        Assert.Equal(3, resp[3] & 0x0f);
        Assert.Empty(AnswerIps(resp));
    }

    private static async Task<byte[]> AskAsync(string name, int qtype, ushort id = 0x1234)
    {
        // Header: the id is big-endian, flags 0x0100 set RD, QDCOUNT is 1 and the other three
        // counts are 0.
        var query = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (string label in name.Split('.'))
        {
            // Each label is prefixed with its length; "example.org" becomes 7 "example" 3 "org".
            query.Add((byte)label.Length);
            query.AddRange(Encoding.ASCII.GetBytes(label));
        }
        // The root label 0 ends the name, then QTYPE (high byte 0, so only types below 256) and
        // QCLASS 1.
        query.AddRange(new byte[] { 0, 0, (byte)qtype, 0, 1 });

        using var client = new UdpClient(AddressFamily.InterNetwork);
        client.Connect(IPAddress.Loopback, 53);
        await client.SendAsync(query.ToArray());
        // Without a reply, the token makes ReceiveAsync throw after 5 s rather than hang the test.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        return (await client.ReceiveAsync(timeout.Token)).Buffer;
    }

    // A records of an answer built like FakeUpstream's (one question, answers with name pointers)
    private static List<string> AnswerIps(byte[] resp)
    {
        // Skip the 12-byte header. The loop walks the uncompressed question name label by label.
        int off = 12;
        while (resp[off] != 0) off += resp[off] + 1;
        // Step past the name's zero byte and the 4 bytes of QTYPE and QCLASS.
        off += 5;
        var ips = new List<string>();
        // ANCOUNT is bytes 6–7. Each answer is 16 bytes (2 pointer, 2 type, 2 class, 4 TTL, 2
        // length, 4 address), so the address starts at +12.
        for (int i = 0; i < ((resp[6] << 8) | resp[7]); i++, off += 16)
            ips.Add(new IPAddress(resp.AsSpan(off + 12, 4)).ToString());
        return ips;
    }

    // Upstream on a loopback port of its own: answers each query with its A records or rcode, counts queries.
    private sealed class FakeUpstream : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, read back through EndPoint.
        /// </summary>
        private readonly UdpClient _socket = new(new IPEndPoint(IPAddress.Loopback, 0));
        private int _received;
        public string[] Ips = [];
        public int Rcode;
        public int Delay;

        public FakeUpstream() => _ = ServeAsync();

        public IPEndPoint EndPoint => (IPEndPoint)_socket.Client.LocalEndPoint!;
        /// <summary>
        /// The counter is incremented on the serving loop, so the test thread reads it with a
        /// volatile read.
        /// </summary>
        public int Received => Volatile.Read(ref _received);

        private async Task ServeAsync()
        {
            // Dispose makes the pending receive throw, and these catches end the loop quietly.
            try
            {
                while (true)
                {
                    var req = await _socket.ReceiveAsync();
                    Interlocked.Increment(ref _received);
                    // Copying the request keeps its id and question, so the reply matches the
                    // query.
                    var resp = new List<byte>(req.Buffer);
                    resp[2] |= 0x80;
                    // 0x80 sets RA, and the low bits carry Rcode.
                    resp[3] = (byte)(0x80 | Rcode);
                    // Only the low byte of ANCOUNT is written; the high byte keeps the request's
                    // 0.
                    resp[7] = (byte)Ips.Length;
                    // Each record is a pointer 0xC00C to the question name at offset 12, type A,
                    // class IN, TTL 60 and a 4-byte address.
                    foreach (string ip in Ips)
                        resp.AddRange([0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, .. IPAddress.Parse(ip).GetAddressBytes()]);
                    await Task.Delay(Delay);
                    await _socket.SendAsync(resp.ToArray(), resp.Count, req.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        public void Dispose() => _socket.Dispose();
    }
}
