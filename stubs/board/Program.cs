// Stand-in board: dotnet run --project stubs/board -- PTY [PRINTER_SPOOL_DIR]
// Reads what a person does from standard input, one command a line.
using StandIn.Board;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Board PTY [PRINTER_SPOOL_DIR]");
    return 2;
}

using var board = new Board(args[0], args.Length > 1 ? args[1] : null);
board.Start();
Console.WriteLine($"board ready on {args[0]}");
Console.WriteLine(board.Person("help"));
string line;
while ((line = Console.ReadLine()) != null)
    Console.WriteLine(board.Person(line));
// Without a person at the keyboard the board goes on answering until it is stopped.
Thread.Sleep(Timeout.Infinite);
return 0;
