using System;
using System.IO;
using System.Threading.Tasks;
using HardwareAccess.Domain;
using MelviTec;
using MelviTec.DataTransfer;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Board;

namespace Kiosk.Tests.Helpers;

/// <summary>
/// MelviTecProduction as MelviTecUtility registers it, on the stand-in board, printer, scanner,
/// signature pad and POS terminal; built once, since the machine allows one instance per process.
/// </summary>
public sealed class ProductionMachine : IAsyncLifetime
{
    public const string Printer = "HP LaserJet M109-M112";
    private readonly PtyPair _pty = new();
    private ServiceProvider _provider;

    public string Work { get; } = Directory.CreateTempSubdirectory("machine").FullName;
    public string PrintedDir => Path.Combine(Work, "printers", Printer, "printed");
    public Board Board { get; private set; }
    public IMelviTec Machine { get; private set; }

    public async Task InitializeAsync()
    {
        // Set for the whole test process before the services are built, so they see the temporary
        // printer folder.
        Environment.SetEnvironmentVariable("KIOSK_PRINTERS", Path.Combine(Work, "printers"));
        Directory.CreateDirectory(Path.Combine(Work, "printers", Printer));
        Board = new Board(_pty.B, PrintedDir);
        Board.Start();

        var services = new ServiceCollection().AddLogging();
        // The machine opens pty end A while the board listens on B. Proximity is confirmed after 2
        // checks 200 ms apart, and a POS call waits at most 15 seconds.
        MelviTecUtility.AddServicesForProduction(services, new ApplicationPaths(Work),
            new HardwareConfiguration { MicroControllerCom = _pty.A, PosTimeout = TimeSpan.FromSeconds(15) },
            new DeviceConfiguration { ProximityMinimumChecks = 2, ProximityCheckInterval = TimeSpan.FromMilliseconds(200) });
        _provider = services.BuildServiceProvider();
        Machine = _provider.GetRequiredService<IMelviTec>();
        await MelviTecUtility.InitializeServices(_provider);
    }

    public async Task DisposeAsync()
    {
        await _provider.DisposeAsync();
        Board.Dispose();
        _pty.Dispose();
    }
}
