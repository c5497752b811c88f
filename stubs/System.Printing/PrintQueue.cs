// Stand-in for System.Printing (a Windows desktop assembly, absent here), with only the members the
// kiosk calls. It is the laser printer and its spooler: the printers are the folders under
// $KIOSK_PRINTERS (default /tmp/kiosk-printers); a job is a file in its printer's folder, printing
// for PrintTime after it was added, then printed and completed: at the next Refresh it leaves the
// queue for the printer's "printed" folder.
namespace System.Printing;

[Flags]
public enum PrintJobStatus
{
    None = 0, Paused = 1, Error = 2, Deleting = 4, Spooling = 8, Printing = 16, Offline = 32, PaperOut = 64,
    Printed = 128, Deleted = 256, Blocked = 512, UserIntervention = 1024, Restarted = 2048, Completed = 4096, Retained = 8192
}

public class PrintQueueException : Exception
{
    public PrintQueueException(string message) : base(message) { }
}

/// <summary>The local print server: its printers are the folders under the spool root.</summary>
public class PrintServer
{
    public string SpoolRoot { get; } = Environment.GetEnvironmentVariable("KIOSK_PRINTERS") is { Length: > 0 } root
        ? root : Path.Combine(Path.GetTempPath(), "kiosk-printers");
}

public class PrintSystemJobInfo
{
    internal readonly string File;
    private readonly DateTime _added;

    internal PrintSystemJobInfo(string file)
    {
        File = file;
        _added = System.IO.File.GetLastWriteTimeUtc(file);
        Name = Path.GetFileNameWithoutExtension(file).Split('_', 2)[^1];
    }

    public string Name { get; }
    public PrintJobStatus JobStatus { get; private set; } = PrintJobStatus.Spooling;

    internal void Refresh(DateTime now)
    {
        if (JobStatus.HasFlag(PrintJobStatus.Completed))
            return;
        if (now - _added < PrintQueue.PrintTime)
        {
            JobStatus = PrintJobStatus.Printing;
            return;
        }
        var printed = Path.Combine(Path.GetDirectoryName(File), "printed");
        Directory.CreateDirectory(printed);
        System.IO.File.Move(File, Path.Combine(printed, Path.GetFileName(File)), true);
        JobStatus = PrintJobStatus.Printed | PrintJobStatus.Completed;
    }
}

public class PrintQueue
{
    public static readonly TimeSpan PrintTime = TimeSpan.FromSeconds(1);

    private readonly string _folder;
    private readonly List<PrintSystemJobInfo> _jobs = new();

    public PrintQueue(PrintServer server, string printQueueName)
    {
        _folder = Path.Combine(server.SpoolRoot, printQueueName ?? "");
        if (string.IsNullOrEmpty(printQueueName) || !Directory.Exists(_folder))
            throw new PrintQueueException($"An exception occurred while creating the PrintQueue object. The printer name '{printQueueName}' is invalid.");
        Name = printQueueName;
        Refresh();
    }

    public string Name { get; }

    /// <summary>Spools a copy of the document as a new job.</summary>
    public PrintSystemJobInfo AddJob(string jobName, string documentPath, bool fastCopy)
    {
        var file = Path.Combine(_folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{string.Concat(jobName.Split(Path.GetInvalidFileNameChars()))}.pdf");
        File.Copy(documentPath, file);
        var job = new PrintSystemJobInfo(file);
        _jobs.Add(job);
        return job;
    }

    /// <summary>Updates the jobs' status and picks up jobs spooled by others; completed jobs leave the queue.</summary>
    public void Refresh()
    {
        var now = DateTime.UtcNow;
        foreach (var file in Directory.GetFiles(_folder))
            if (!_jobs.Any(j => j.File == file))
                _jobs.Add(new PrintSystemJobInfo(file));
        foreach (var job in _jobs)
            job.Refresh(now);
        _jobs.RemoveAll(j => j.JobStatus.HasFlag(PrintJobStatus.Completed));
    }

    /// <summary>The jobs as of the last Refresh.</summary>
    public IEnumerable<PrintSystemJobInfo> GetPrintJobInfoCollection() => _jobs.ToList();
}
