using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Kiosk.Tests.Helpers;

/// <summary>Two connected serial ends made by socat: the service opens A, the stand-in board B.</summary>
public sealed class PtyPair : IDisposable
{
    private readonly Process _socat;
    private readonly string _dir = Directory.CreateTempSubdirectory("pty").FullName;

    public string A => Path.Combine(_dir, "a");
    public string B => Path.Combine(_dir, "b");

    public PtyPair()
    {
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}");
        // Waits at most 100 × 50 ms = 5 s for both links to appear. If they never appear, the
        // constructor still returns.
        for (var i = 0; i < 100 && !(File.Exists(A) && File.Exists(B)); i++)
            Thread.Sleep(50);
    }

    public void Dispose()
    {
        _socat.Kill();
        _socat.WaitForExit();
        Directory.Delete(_dir, true);
    }
}
