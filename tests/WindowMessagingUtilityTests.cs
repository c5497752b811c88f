/*
 * Checks SendWindowMessage against real X windows. xmessage opens a window with a unique title,
 * xwininfo polls until that window exists, and CloseWindow must make the process exit. An unknown
 * title, or WindowMessage.Undefined, must throw SoftwareOperationException.
 */
using System;
using System.Diagnostics;
using System.Threading;
using HardwareAccess.Domain.Enum;
using HardwareAccess.Exceptions;
using HardwareAccess.Utility;

namespace Kiosk.Tests;

/// <summary>Needs an X server (DISPLAY), as the README's test command gives through xvfb-run.</summary>
public class WindowMessagingUtilityTests
{
    [Fact]
    public void CloseWindowClosesTheTitledWindow()
    {
        // The random suffix keeps a window left over from another run from matching.
        var title = "Kiosk dialog " + Guid.NewGuid().ToString("N")[..8];
        using var dialog = Process.Start("xmessage", new[] { "-title", title, "Continue?" });
        // The window appears some time after Process.Start, so the test polls up to 50 times at
        // 100 ms, about 5 seconds. After that the message is sent anyway.
        for (var i = 0; i < 50 && !WindowExists(title); i++)
            Thread.Sleep(100);

        WindowMessagingUtility.SendWindowMessage(title, WindowMessage.CloseWindow);

        // True only if xmessage exits within 5 seconds of the message.
        Assert.True(dialog.WaitForExit(5000));
    }

    [Fact]
    public void UnknownTitleOrNothingToSendGivesSoftwareOperationException()
    {
        Assert.Throws<SoftwareOperationException>(() => WindowMessagingUtility.SendWindowMessage("No such window " + Guid.NewGuid(), WindowMessage.ButtonOk));
        Assert.Throws<SoftwareOperationException>(() => WindowMessagingUtility.SendWindowMessage("any", WindowMessage.Undefined));
    }

    private static bool WindowExists(string title)
    {
        // xwininfo -name exits with 0 only when a window with that name exists. Both output
        // streams are redirected so its output stays out of the test log.
        using var info = Process.Start(new ProcessStartInfo("xwininfo", new[] { "-name", title }) { RedirectStandardOutput = true, RedirectStandardError = true });
        info.WaitForExit();
        return info.ExitCode == 0;
    }
}
