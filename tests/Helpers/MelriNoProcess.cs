/*
 * Starts the MelriNo service from its build output as a child process on two loopback ports,
 * passing its work directory, log file and any extra settings as environment variables, and blocks
 * until it answers. The constructor picks the ports, starts the process, drains its output, builds
 * an HTTPS client that carries the API key, and then polls Machine/MachineCode. Post sends
 * requests through that client. Dispose kills the process tree before it disposes the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Kiosk.Tests.Helpers;

/// <summary>
/// The MelriNo service started from its build output as a user starts it, on free loopback ports
/// (HTTP and HTTPS), with settings overridden through the environment.
/// </summary>
public sealed class MelriNoProcess : IDisposable
{
    public const string ApiKey = "kiosk-local-api-key";
    private readonly Process _process;

    public string Work { get; } = Directory.CreateTempSubdirectory("melrino").FullName;
    public HttpClient Client { get; }
    /// <summary>
    /// Swaps the tests/bin segment of the test assembly's folder for 004_MelriNo/bin and keeps the
    /// rest of the path. The service must therefore be built to the same configuration and
    /// framework sub-folder as the tests.
    /// </summary>
    public static string OutputDir => AppContext.BaseDirectory.Replace(
        $"{Path.DirectorySeparatorChar}tests{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}",
        $"{Path.DirectorySeparatorChar}004_MelriNo{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}");

    public MelriNoProcess(string environment, IDictionary<string, string> settings = null)
    {
        int http = FreePort(), https = FreePort();
        var start = new ProcessStartInfo(Path.Combine(OutputDir, "MelriNo"), $"--urls http://127.0.0.1:{http};https://127.0.0.1:{https}")
        {
            WorkingDirectory = OutputDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment["ASPNETCORE_ENVIRONMENT"] = environment;
        start.Environment["MachineSettings__ApplicationPaths__WorkDirectory"] = Work;
        start.Environment["Logging__File__Path"] = Path.Combine(Work, "melrino.log");
        // These are applied after the three defaults above, so a key repeated in settings
        // overrides them.
        foreach (var setting in settings ?? new Dictionary<string, string>())
            start.Environment[setting.Key] = setting.Value;
        _process = Process.Start(start);
        // Both redirected streams are read asynchronously so the child never blocks on a full
        // pipe. No handler is attached, so the lines are dropped.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Accepts whatever certificate the service presents on its loopback HTTPS port, so no
        // certificate has to be installed for the tests.
        Client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator })
        {
            BaseAddress = new Uri($"https://127.0.0.1:{https}/"),
            Timeout = TimeSpan.FromMinutes(3)
        };
        Client.DefaultRequestHeaders.Add("X-API-KEY", ApiKey);
        WaitUntilServing();
    }

    private void WaitUntilServing()
    {
        // Makes 240 tries 500 ms apart, about two minutes plus request time, before it throws
        // TimeoutException. If the process exits first, the error reports its exit code instead.
        for (var i = 0; i < 240; i++)
        {
            if (_process.HasExited)
                throw new InvalidOperationException($"MelriNo exited with {_process.ExitCode}.");
            try
            {
                // Result wraps a refused connection in AggregateException, which is swallowed so
                // the loop retries while the service is still starting. A non-OK status is retried
                // as well.
                if (Client.GetAsync("Machine/MachineCode").Result.StatusCode == HttpStatusCode.OK)
                    return;
            }
            catch (AggregateException)
            {
            }
            Thread.Sleep(500);
        }
        throw new TimeoutException("MelriNo did not start.");
    }

    public Task<HttpResponseMessage> Post(string path, HttpContent content = null) => Client.PostAsync(path, content);

    /// <summary>
    /// Binding port 0 lets the system choose a free port. The listener is stopped at once so the
    /// service can bind that port.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. Waiting for exit ensures the ports and files are
        // released before the next fixture starts.
        _process.Kill(true);
        _process.WaitForExit();
        Client.Dispose();
    }
}
