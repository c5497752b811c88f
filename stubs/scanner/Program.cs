// Stand-in scanner wrapper: dotnet run --project stubs/scanner -- FEEDER_DIR
// Put the pages to scan (image files) into FEEDER_DIR.
using StandIn.Scanner;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Scanner FEEDER_DIR");
    return 2;
}

using var wrapper = new ScannerWrapper(args[0]);
wrapper.Start();
Console.WriteLine($"scanner wrapper on 127.0.0.1:{ScannerWrapper.Port}, feeder {Path.GetFullPath(args[0])}");
Thread.Sleep(Timeout.Infinite);
return 0;
