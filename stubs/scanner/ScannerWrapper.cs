// Stand-in for the scanner wrapper (TwainScanServer and the scanners behind it, absent here): it
// listens on loopback port 7575 with TCPClient's framing (type byte 1, 4-byte length, UTF-8 text
// "type|data") and scans the pages lying in a feeder folder: a document scan (3) takes them all, an
// identity card scan (5) the first. Each page is moved into the folder the request names and
// answered with PageScanned (2), then ScanFinished (1); an empty feeder answers FeederEmptyError (7).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIn.Scanner;

public class ScannerWrapper : IDisposable
{
    public const int Port = 7575;

    private readonly string _feeder;
    private readonly TcpListener _listener = new(IPAddress.Loopback, Port);
    private int _scanned;

    public ScannerWrapper(string feederDir)
    {
        _feeder = feederDir;
        Directory.CreateDirectory(feederDir);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                return;
            }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var header = new byte[5];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    var body = new byte[BitConverter.ToInt32(header, 1)];
                    await stream.ReadExactlyAsync(body);
                    foreach (var reply in Answer(Encoding.UTF8.GetString(body)))
                    {
                        var data = Encoding.UTF8.GetBytes(reply);
                        await stream.WriteAsync(new byte[] { 1 }.Concat(BitConverter.GetBytes(data.Length)).Concat(data).ToArray());
                    }
                }
            }
            catch (Exception e) when (e is EndOfStreamException || e is IOException)
            {
            }
        }
    }

    private IEnumerable<string> Answer(string message)
    {
        var parts = message.Split('|', 2);
        Console.WriteLine("scan request: " + message);
        if (parts[0] != "3" && parts[0] != "5" || parts.Length < 2)
            return new[] { "4|unknown request " + parts[0] };

        var pages = Directory.GetFiles(_feeder).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        if (pages.Length == 0)
            return new[] { "7|" };
        if (parts[0] == "5")
            pages = pages.Take(1).ToArray();

        Directory.CreateDirectory(parts[1]);
        var replies = new List<string>();
        foreach (var page in pages)
        {
            var target = Path.Combine(parts[1], $"Scan{DateTime.Now:yyyyMMddHHmmss}_{Interlocked.Increment(ref _scanned):000}{Path.GetExtension(page)}");
            File.Move(page, target);
            replies.Add("2|" + target);
        }
        replies.Add("1|");
        return replies;
    }

    public void Dispose() => _listener.Stop();
}
