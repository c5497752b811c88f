using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using StandIn.Board;
using StandIn.Cms;
using StandIn.Scanner;

namespace Kiosk.Tests.Helpers;

/// <summary>MelriNo in Production on the stand-in board, printer, scanner wrapper and CMS.</summary>
public sealed class ProductionService : IDisposable
{
    private readonly PtyPair _pty = new();
    private readonly ScannerWrapper _scanner;

    public string Root { get; } = Directory.CreateTempSubdirectory("production").FullName;
    public string Feeder => Path.Combine(Root, "feeder");
    public string PrintedDir => Path.Combine(Root, "printers", ProductionMachine.Printer, "printed");
    public Board Board { get; }
    public CmsServer Cms { get; }
    public MelriNoProcess Service { get; }

    public ProductionService()
    {
        Directory.CreateDirectory(Path.Combine(Root, "printers", ProductionMachine.Printer));
        Board = new Board(_pty.B, PrintedDir);
        Board.Start();
        _scanner = new ScannerWrapper(Feeder);
        _scanner.Start();
        // The CMS port is drawn at random from 20000 to 29999 and is not checked for being free.
        var cmsUrl = $"http://127.0.0.1:{new Random().Next(20000, 30000)}/api/";
        Cms = new CmsServer(cmsUrl);
        Cms.Start();
        Service = new MelriNoProcess("Production", new Dictionary<string, string>
        {
            ["MachineSettings__ComPortSettings__MicroControllerCom"] = _pty.A,
            ["MachineSettings__CmsSettings__ApiBaseUrl"] = cmsUrl,
            ["MachineSettings__MachineStatusCron"] = "*/10 * * * * *",
            ["MachineSettings__DeviceConfiguration__ProximityMinimumChecks"] = "2",
            ["KIOSK_PRINTERS"] = Path.Combine(Root, "printers")
        });
    }

    /// <summary>
    /// Returns 0 until the board has printed for the first time, because the printed folder may not
    /// exist yet.
    /// </summary>
    public int Printed() => Directory.Exists(PrintedDir) ? Directory.GetFiles(PrintedDir).Length : 0;

    /// <summary>
    /// Throws HttpRequestException on any non-success status before parsing. Otherwise it returns
    /// the root element of the JSON body.
    /// </summary>
    public static async Task<JsonElement> Json(Task<HttpResponseMessage> request)
    {
        var response = await request;
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Sends the bytes as one multipart part named "file" with the given file name.
    /// </summary>
    public static MultipartFormDataContent Upload(string fileName, byte[] content)
        => new() { { new ByteArrayContent(content), "file", fileName } };

    public void Dispose()
    {
        // The service is killed first, while the CMS, scanner and board it talks to are still
        // running.
        Service.Dispose();
        Cms.Dispose();
        _scanner.Dispose();
        Board.Dispose();
        _pty.Dispose();
    }
}
