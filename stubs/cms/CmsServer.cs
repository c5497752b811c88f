// Stand-in for the content management system's server (absent here): a small HTTP server that
// receives POST machine-code and POST notifications as CmsInteractionService sends them, prints
// what it received and answers 200, or 400 to a body that is not JSON; anything else is 404.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace StandIn.Cms;

public class CmsServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Path and body of every request that was answered 200, oldest first.</summary>
    public BlockingCollection<(string Path, string Body)> Received { get; } = new();

    /// <param name="prefix">The ApiBaseUrl, e.g. http://127.0.0.1:5080/api/</param>
    public CmsServer(string prefix) => _listener.Prefixes.Add(prefix);

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            using var response = context.Response;
            var path = context.Request.Url!.AbsolutePath.TrimEnd('/').Split('/')[^1];
            var body = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            if (context.Request.HttpMethod != "POST" || path is not ("machine-code" or "notifications"))
            {
                response.StatusCode = 404;
                continue;
            }
            try
            {
                JsonDocument.Parse(body).Dispose();
            }
            catch (JsonException)
            {
                Console.WriteLine($"CMS: {path}: not JSON: {body}");
                response.StatusCode = 400;
                continue;
            }
            Console.WriteLine($"CMS: {path}: {body}");
            Received.Add((path, body));
            response.StatusCode = 200;
        }
    }

    public void Dispose() => _listener.Close();
}
