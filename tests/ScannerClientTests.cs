/*
 * Checks TCPClient's message framing against a TcpListener on loopback. The client connects on its
 * own, sends a frame that the test reads byte by byte, and raises an event for a frame the test
 * writes back.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using HardwareAccess.Services.Scanner;
using Microsoft.Extensions.Logging.Abstractions;

namespace Kiosk.Tests;

public class ScannerClientTests
{
    [Fact]
    public async Task TcpClientSendsAndReadsAFramedMessage()
    {
        // ConnectToServer takes no address, so the listener must be on the port the client dials.
        var listener = new TcpListener(IPAddress.Loopback, 7575);
        listener.Start();
        try
        {
            var client = new TCPClient(NullLogger.Instance);
            var connected = new TaskCompletionSource();
            var received = new TaskCompletionSource<string>();
            client.ConnectedEvent += (_, _) => connected.TrySetResult();
            client.MessageReceivedEvent += (_, e) => received.TrySetResult(e.MessageString);
            client.ConnectToServer();
            // The accept waits for the client's connection, and the ConnectedEvent must fire
            // within 5 seconds before anything is sent.
            using var peer = await listener.AcceptTcpClientAsync();
            await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));

            client.sendMessage("hi ț");
            // Each frame is one type byte of 1, a 4-byte little-endian length, and the UTF-8 text.
            // The text "hi ț" is 5 bytes (ț takes two), so the frame is 1 + 4 + 5 = 10 bytes.
            var frame = new byte[10];
            var stream = peer.GetStream();
            await stream.ReadExactlyAsync(frame);
            Assert.Equal(new byte[] { 1, 5, 0, 0, 0 }, frame[..5]);
            Assert.Equal("hi ț", Encoding.UTF8.GetString(frame, 5, 5));

            // The reply uses the same layout, with the length written by BitConverter (12 here).
            var reply = Encoding.UTF8.GetBytes("2|/tmp/a.jpg");
            await stream.WriteAsync(new byte[] { 1 }.AsMemory());
            await stream.WriteAsync(BitConverter.GetBytes(reply.Length));
            await stream.WriteAsync(reply);
            Assert.Equal("2|/tmp/a.jpg", await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            client.shutDown();
        }
        finally
        {
            // The listener is stopped in finally, so the port is released even when an assertion
            // fails.
            listener.Stop();
        }
    }
}
