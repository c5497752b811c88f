// Stand-in CMS: dotnet run --project stubs/cms -- [PREFIX]   (default http://127.0.0.1:5080/api/)
using StandIn.Cms;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/api/";
using var cms = new CmsServer(prefix);
cms.Start();
Console.WriteLine($"CMS stand-in on {prefix}");
Thread.Sleep(Timeout.Infinite);
