/*
 * Runs a loopback UDP DNS forwarder that picks upstream resolvers by matching the queried name
 * against two fixed suffix lists. Loop receives each datagram and hands it to Forward without
 * waiting, so queries are handled concurrently. Forward answers AAAA queries itself with an empty
 * reply and sends every other query to all chosen upstreams at once through ResolveAsync and
 * QueryAsync. It then passes any IPv4 answers to the OnDomesticIp or OnTunnelIp callbacks and
 * relays the raw reply. Start must be called before queries are served; Dispose cancels the shared
 * token and closes the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FenlaLix.Services;

/// <summary>
/// Local DNS proxy for split-traffic mode.
///
/// Listens on 127.0.0.1:53 and forwards queries by domain:
///   - domestic domains -> domestic upstream resolvers; resolved IPs are reported for direct routing
///   - all other domains -> public upstream resolvers; resolved IPs of tunnel domains are reported for VPN routing
///   - AAAA queries are answered with an empty response
/// </summary>
public sealed class DnsProxy : IDisposable
{
    /// <summary>
    /// Shared by Loop, Forward and every upstream query; cancelling it in Dispose ends all of them.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Null before Start, after a failed Start and after Dispose; Loop and Forward check it before
    /// use.
    /// </summary>
    private UdpClient? _listener;

    // Common non-Chinese unblocked domains that should exit through the VPN.
    private static bool IsTunnelDomain(string domain)
    {
        string d = domain.TrimEnd('.');
        foreach (string t in TunnelDomains)
            if (d.Equals(t, StringComparison.OrdinalIgnoreCase) ||
                d.EndsWith("." + t, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    // Domains resolved via China-side DNS
    private static readonly string[] ChinaDomains =
    [
        // TLDs
        "cn", "com.cn", "net.cn", "org.cn", "gov.cn", "edu.cn", "ac.cn", "中国", "公司", "网络",
        // Major sites (comprehensive list)
        "baidu.com", "bdstatic.com", "bdimg.com", "baidustatic.com",
        "qq.com", "gtimg.cn", "qpic.cn", "qlogo.cn",
        "taobao.com", "tmall.com", "alicdn.com", "alipay.com", "alibaba.com", "aliyun.com", "aliyuncs.com",
        "jd.com", "360buyimg.com", "jdpay.com",
        "weibo.com", "weibo.cn", "sina.com.cn", "sina.cn", "sinaimg.cn", "sina.com",
        "bilibili.com", "b23.tv", "hdslb.com", "bilivideo.com",
        "zhihu.com", "zhimg.com",
        "douyin.com", "bytedance.com", "byteimg.com", "toutiao.com", "douyinstatic.com",
        "meituan.com", "dianping.com", "meituan.net",
        "163.com", "126.com", "netease.com", "126.net", "127.net",
        "sohu.com", "sogou.com", "sogoucdn.com",
        "ctrip.com", "c-ctrip.com", "qunar.com",
        "xiaomi.com", "mi.com", "miui.com", "xiaomiyoupin.com",
        "huawei.com", "huaweicloud.com", "vivo.com.cn", "oppo.com",
        "iqiyi.com", "youku.com", "tudou.com", "mgtv.com",
        "pinduoduo.com", "yangkeduo.com", "pddpic.com",
        "csdn.net", "cnblogs.com", "jianshu.com", "juejin.cn", "segmentfault.com", "runoob.com", "gitee.com",
        "oschina.net",
        // Chinese cloud/infra
        "cloud.tencent.com", "cloud.qq.com", "qcloud.com", "woa.com",
        // Other
        "12306.cn", "caixin.com", "ifeng.com", "ifengimg.com", "xinhuanet.com", "people.com.cn",
        "cctv.com", "cntv.cn", "douban.com", "doubanio.com", "smzdm.com",
        "ithome.com", "cnbeta.com",
    ];

    private static readonly string[] TunnelDomains =
    [
        "binance.com", "bnbstatic.com",
        "telegram.org", "t.me", "telegram.me", "telegra.ph", "telesco.pe", "tdesktop.com",
        "youtube.com", "youtu.be", "ytimg.com", "googlevideo.com", "ggpht.com",
        "google.com", "gstatic.com", "googleapis.com", "googleusercontent.com",
        "x.com", "twitter.com", "twimg.com", "t.co",
        "github.com", "githubassets.com", "githubusercontent.com",
        "chatgpt.com", "openai.com", "oaistatic.com", "oaiusercontent.com",
    ];

    // Route IP splitting callback: receives resolved IPs of domestic domains
    public Action<string>? OnDomesticIp;

    // Tunnel-domain IP callback: resolved IPs of common sites go through VPN
    public Action<string>? OnTunnelIp;

    // Upstream resolvers: domestic ones for China-list domains, public ones for all others
    public IPEndPoint[] DomesticUpstreams =
        [new IPEndPoint(IPAddress.Parse("223.5.5.5"), 53),
         new IPEndPoint(IPAddress.Parse("119.29.29.29"), 53)];

    public IPEndPoint[] PublicUpstreams =
        [new IPEndPoint(IPAddress.Parse("8.8.8.8"), 53),
         new IPEndPoint(IPAddress.Parse("8.8.4.4"), 53)];

    /// <summary>
    /// Returns false rather than throwing when the socket cannot bind, for example when port 53 is
    /// taken or not allowed.
    /// </summary>
    public bool Start()
    {
        try
        {
            _listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53));
            // Not awaited: the receive loop runs in the background until cancellation.
            _ = Loop();
            return true;
        }
        catch
        {
            _listener?.Dispose();
            _listener = null;
            return false;
        }
    }

    private async Task Loop()
    {
        while (!_cts.IsCancellationRequested && _listener is not null)
        {
            try
            {
                // Every received datagram, from any local sender, is treated as a DNS query.
                var res = await _listener.ReceiveAsync(_cts.Token).ConfigureAwait(false);
                // Not awaited, so a slow upstream for one query does not hold up receiving the
                // next.
                _ = Forward(res.Buffer, res.RemoteEndPoint);
            }
            catch (OperationCanceledException) { break; }
            catch { if (_cts.IsCancellationRequested) break; }
        }
    }

    /// <summary>
    /// Every error, including no upstream answering, is swallowed here, so the client simply gets
    /// no reply and must retry.
    /// </summary>
    private async Task Forward(byte[] query, IPEndPoint client)
    {
        try
        {
            // Filter AAAA (IPv6) queries
            if (ExtractQType(query) == 28) // type=28 is AAAA
            {
                // Send empty response (NODATA: NOERROR, QDCOUNT=1, ANCOUNT=0)
                if (_listener != null)
                {
                    var empty = BuildEmptyResponse(query);
                    await _listener.SendAsync(empty, empty.Length, client).ConfigureAwait(false);
                }
                return;
            }

            // Determine upstream: China domain -> domestic resolvers, foreign -> public resolvers
            string domain = ExtractDomain(query);
            bool isDomestic = IsChinaDomain(domain);

            IPEndPoint[] upstreams = isDomestic ? DomesticUpstreams : PublicUpstreams;

            // The reply bytes are relayed to the client unchanged, including the transaction ID
            // copied by the upstream.
            byte[] resp = await ResolveAsync(query, upstreams, _cts.Token).ConfigureAwait(false);
            if (_cts.IsCancellationRequested)
                return;

            // Callbacks run once per A record on each response and before the reply is sent, so
            // they fire again for repeated queries and may run concurrently on thread-pool
            // threads.
            if (IsTunnelDomain(domain) && OnTunnelIp != null)
            {
                foreach (string ip in ExtractARecords(resp))
                    OnTunnelIp(ip);
            }

            if (isDomestic && OnDomesticIp != null)
                foreach (string ip in ExtractARecords(resp)) OnDomesticIp(ip);

            if (_listener != null)
                await _listener.SendAsync(resp, resp.Length, client).ConfigureAwait(false);
        }
        catch { }
    }

    private static async Task<byte[]> ResolveAsync(byte[] query, IPEndPoint[] servers, CancellationToken token)
    {
        // Linked to the shutdown token, so the two-second limit and Dispose both end all pending
        // upstream queries.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        var pending = new List<Task<byte[]?>>();
        foreach (var server in servers)
            pending.Add(QueryAsync(query, server, timeout.Token));

        try
        {
            while (pending.Count > 0)
            {
                // The first upstream to finish wins only if it returned data; a null result just
                // removes it and waits for the next.
                var completed = await Task.WhenAny(pending).ConfigureAwait(false);
                pending.Remove(completed);
                byte[]? response = await completed.ConfigureAwait(false);
                if (response is not null)
                    return response;
            }
            // Reached when every upstream returned null, whether from timeout, socket error or
            // only unusable replies.
            throw new TimeoutException("No DNS upstream returned a valid response");
        }
        finally
        {
            // Cancelling here stops the losing queries so their sockets close once the winner has
            // returned.
            timeout.Cancel();
        }
    }

    private static async Task<byte[]?> QueryAsync(byte[] query, IPEndPoint server, CancellationToken token)
    {
        try
        {
            // A fresh connected socket per query means only datagrams from this server are
            // received.
            using var upstream = new UdpClient(server.AddressFamily);
            upstream.Connect(server);
            await upstream.SendAsync(query.AsMemory(), token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                var result = await upstream.ReceiveAsync(token).ConfigureAwait(false);
                var response = result.Buffer;
                // Skips packets that are too short, whose transaction ID differs from the query's,
                // or that lack the QR response bit, and keeps waiting on the same socket.
                if (response.Length < 12 || query.Length < 12 || response[0] != query[0] || response[1] != query[1] || (response[2] & 0x80) == 0)
                    continue;
                // RCODE is the low four bits of the fourth header byte; replies with any other
                // code are ignored until the timeout, letting another upstream answer.
                int rcode = response[3] & 0x0f;
                // NXDOMAIN is authoritative; SERVFAIL/REFUSED should fail over.
                if (rcode == 0 || rcode == 3)
                    return response;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (SocketException)
        {
            return null;
        }
        return null;
    }

    // Parse DNS query type (QTYPE field)
    private static int ExtractQType(byte[] q)
    {
        // The name starts after the 12-byte header. For "a.b", labels occupy bytes 12 to 16, the
        // zero byte ends at 16, and QTYPE is read from bytes 17 and 18.
        if (q.Length < 16) return -1;
        int off = 12;
        while (off < q.Length)
        {
            byte l = q[off];
            if (l == 0) { off++; break; }
            // A compression pointer is two bytes and ends the name.
            if ((l & 0xC0) == 0xC0) { off += 2; break; }
            if (off + 1 + l > q.Length) return -1;
            off += l + 1;
        }
        if (off + 2 > q.Length) return -1;
        return (q[off] << 8) | q[off + 1];
    }

    // Build empty response: same transaction ID, 1 question, 0 answers
    private static byte[] BuildEmptyResponse(byte[] query)
    {
        // Walks the question name the same way as ExtractQType to find where the question section
        // ends.
        int off = 12;
        while (off < query.Length)
        {
            byte l = query[off];
            if (l == 0) { off++; break; }
            if ((l & 0xC0) == 0xC0) { off += 2; break; }
            if (off + 1 + l > query.Length) break;
            off += l + 1;
        }
        // The reply is truncated after the question, so any additional records in the query, such
        // as an EDNS option, are dropped along with the zeroed counts.
        off += 4; // QTYPE + QCLASS
        byte[] resp = new byte[off];
        Array.Copy(query, resp, off);
        // 0x81 also keeps RD set, and 0x80 leaves RCODE at zero, meaning NOERROR.
        resp[2] = 0x81; resp[3] = 0x80; // flags: QR=1, RA=1
        // Zeroes ANCOUNT, NSCOUNT and ARCOUNT; QDCOUNT stays as copied from the query.
        resp[6] = 0; resp[7] = 0; resp[8] = 0; resp[9] = 0; resp[10] = 0; resp[11] = 0;
        return resp;
    }

    /// <summary>
    /// Yields IPv4 addresses in dotted form from the answer section only; other record types, such
    /// as CNAME, are stepped over using their RDLENGTH.
    /// </summary>
    private static IEnumerable<string> ExtractARecords(byte[] data)
    {
        if (data.Length < 12) yield break;
        // Each question is skipped by its name plus four bytes for QTYPE and QCLASS before answers
        // are read.
        int qd = (data[4] << 8) | data[5];
        int ancount = (data[6] << 8) | data[7];
        if (ancount == 0) yield break;
        int off = 12;
        for (int i = 0; i < qd; i++)
        {
            while (off < data.Length && data[off] != 0)
            {
                if ((data[off] & 0xC0) == 0xC0) { off += 2; break; }
                off++;
            }
            if (off < data.Length && data[off] == 0) off++;
            off += 4;
            if (off > data.Length) yield break;
        }
        for (int i = 0; i < ancount; i++)
        {
            // NAME
            while (off < data.Length)
            {
                int nb = data[off];
                if (nb == 0) { off++; break; }
                if (nb >= 0xC0) { off += 2; break; }
                off += nb + 1;
            }
            // After the name, an answer has a fixed ten bytes: TYPE, CLASS, a four-byte TTL and
            // RDLENGTH, with the data following.
            if (off + 10 > data.Length) break;
            int rtype = (data[off] << 8) | data[off + 1];
            int rdlen = (data[off + 8] << 8) | data[off + 9];
            int rEnd = off + 10 + rdlen;
            if (rtype == 1 && rdlen == 4 && rEnd <= data.Length)
                yield return $"{data[off + 10]}.{data[off + 11]}.{data[off + 12]}.{data[off + 13]}";
            off = rEnd;
        }
    }

    /// <summary>
    /// Returns "" for packets too short to hold a name, which IsChinaDomain treats as not domestic.
    /// </summary>
    private static string ExtractDomain(byte[] q)
    {
        if (q.Length < 13) return "";
        var sb = new StringBuilder();
        int off = 12;
        while (off < q.Length)
        {
            byte l = q[off];
            // Stops at the root label, at a compression pointer or at a label running past the
            // end, returning whatever labels were already joined.
            if (l == 0 || (l & 0xC0) == 0xC0 || off + 1 + l > q.Length) break;
            if (sb.Length > 0) sb.Append('.');
            sb.Append(Encoding.ASCII.GetString(q, off + 1, l));
            off += l + 1;
        }
        return sb.ToString();
    }

    private static bool IsChinaDomain(string domain)
    {
        if (string.IsNullOrEmpty(domain)) return false;
        string d = domain.ToLowerInvariant();
        foreach (string z in ChinaDomains)
        {
            // Matches whole labels after lowercasing, so "news.sina.com.cn" matches the "cn"
            // entry, while "xqq.com" does not match "qq.com".
            if (d == z || d.EndsWith("." + z, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    public void Dispose()
    {
        // Cancelling first makes Loop and any running Forward calls exit before the listener is
        // closed underneath them.
        _cts.Cancel();
        try { _listener?.Close(); } catch { }
        _listener?.Dispose();
        _listener = null;
        _cts.Dispose();
    }
}
