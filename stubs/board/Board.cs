// Stand-in for the kiosk's microcontroller board (a device, absent here). It answers
// MicroControllerService's line protocol on one end of a pty pair and keeps the machine's state.
// Motor 0 is the scanner door and motor 1 the deposit door (MarkOne closed, MarkTwo open); paper
// sensor 1 sees printed paper in the tray, sensor 2 deposited documents, sensor 3 a stack at the
// stapler. Motor 2 at MarkTwo pushes deposited documents to the stapler, motor 4 at MarkTwo ejects
// the stack into the deposit (its depth grows). A job that appears in the printer's spool folder is
// a printed page: the page counter moves and the page lands in the tray.
using System.IO.Ports;

namespace StandIn.Board;

public class Board : IDisposable
{
    private const int MillimetresPerStack = 2;

    private readonly SerialPort _port;
    private readonly string _spoolDir;
    private readonly object _state = new();
    private readonly int[] _marks = new int[5], _power = new int[5], _paper = new int[4], _presence = new int[3];
    private bool _stapler;
    private int _pages, _depth, _spooledJobs;
    private Thread _reader;
    private volatile bool _running;

    public Board(string portPath, string spoolDir = null)
    {
        _port = new SerialPort(portPath, 115200, Parity.None, 8, StopBits.One) { NewLine = "\n", ReadTimeout = 200 };
        _spoolDir = spoolDir;
        _spooledJobs = CountJobs();
    }

    public void Start()
    {
        _port.Open();
        _running = true;
        _reader = new Thread(Serve) { IsBackground = true };
        _reader.Start();
    }

    /// <summary>What a person does: deposit, take, present, away, depth N, status.</summary>
    public string Person(string line)
    {
        var words = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        lock (_state)
        {
            switch (words.FirstOrDefault())
            {
                case "deposit": _paper[2] = 1; break;
                case "take": _paper[1] = _paper[2] = 0; break;
                case "present": Array.Fill(_presence, 1); break;
                case "away": Array.Fill(_presence, 0); break;
                case "depth" when words.Length == 2 && int.TryParse(words[1], out var mm): _depth = mm; break;
                case "status": break;
                default: return "commands: deposit | take | present | away | depth N | status";
            }
            return Status() + $" motors {string.Join(",", _marks)} power {string.Join(",", _power)} stapler {(_stapler ? 1 : 0)}";
        }
    }

    public string Answer(string command)
    {
        var words = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var args = words.Skip(1).Select(w => int.TryParse(w, out var n) ? n : -1).ToArray();
        lock (_state)
        {
            CheckSpool();
            switch (words.FirstOrDefault())
            {
                case "RESET":
                    Array.Clear(_marks);
                    Array.Clear(_power);
                    _stapler = false;
                    return "OK";
                case "DUMMY":
                case "INIT":
                    return "OK";
                case "STATUS":
                    return Status();
                case "MOTOR" when args.Length == 2 && Motor(args[0]) && args[1] is >= 0 and <= 3:
                    Move(args[0], args[1]);
                    return "OK";
                case "POWER" when args.Length == 2 && Motor(args[0]) && args[1] is 0 or 1:
                    _power[args[0]] = args[1];
                    return "OK";
                case "STAPLER" when args.Length == 1 && args[0] is 0 or 1:
                    _stapler = args[0] == 1;
                    return "OK";
                default:
                    return "ERR unknown command";
            }
        }
    }

    private static bool Motor(int index) => index is >= 0 and <= 4;

    private void Move(int motor, int mark)
    {
        _power[motor] = 1;
        if (mark == 0)
            return;
        _marks[motor] = mark;
        if (motor == 2 && mark == 2 && _paper[2] != 0)
        {
            _paper[2] = 0;
            _paper[3] = 1;
        }
        if (motor == 4 && mark == 2 && _paper[3] != 0)
        {
            _paper[3] = 0;
            _depth += MillimetresPerStack;
        }
    }

    private string Status()
        => $"STATUS {string.Join(" ", _paper)} {string.Join(" ", _presence)} {_pages} {_depth}";

    private int CountJobs() => _spoolDir != null && Directory.Exists(_spoolDir) ? Directory.GetFiles(_spoolDir).Length : 0;

    private void CheckSpool()
    {
        var jobs = CountJobs();
        for (; _spooledJobs < jobs; ++_spooledJobs)
        {
            _pages++;
            if (_paper[2] == 0)
                _paper[1] = 1;
        }
    }

    private void Serve()
    {
        while (_running)
        {
            try
            {
                var line = _port.ReadLine();
                if (line.Trim().Length > 0)
                    _port.WriteLine(Answer(line));
            }
            catch (TimeoutException)
            {
            }
            catch (Exception e) when (!_running || e is IOException or InvalidOperationException)
            {
                // Disposed, or the pty pair closed under the board: it is unplugged and answers no more.
                return;
            }
        }
    }

    public void Dispose()
    {
        _running = false;
        _reader?.Join();
        _port.Dispose();
    }
}
