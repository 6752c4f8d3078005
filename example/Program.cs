/*
 * Parses a mode (simple, reliable or channel) and a port from the arguments, and builds the
 * matching receiver with a handler that prints each record. It waits for Enter, calls Close, and
 * then prints AllHandled. The simple and reliable receivers get the same print delegate twice,
 * once as handler and once as reprocessor; the channel receiver gets it once.
 */
using brirelio.DataTransfer.Server;
using brirelio.Next.Log;
using System;

// Starts one receiver on the given port (all IPv4 addresses) until Enter is pressed.
int port = 0;
// When parsing fails, port stays 0, but this branch returns exit code 1 before port is used.
if (args.Length != 2 || !int.TryParse(args[1], out port) || args[0] is not ("simple" or "reliable" or "channel"))
{
    Console.WriteLine("usage: dotnet run --project example -- <simple|reliable|channel> <port>");
    return 1;
}

// Every record is written out and the handler always returns true, so no record is reported as
// failed.
Func<long, DateTime, string, bool> print = (id, time, text) =>
{
    Console.WriteLine($"record {id} {time:yyyy-MM-dd HH:mm:ss.fff}: {text}");
    return true;
};
ConsoleLogger logger = new ConsoleLogger();

IDataReceiver receiver = args[0] switch
{
    "simple" => new SimpleDataReceiver(port, print, print, logger),
    "reliable" => new ReliableDataReceiver(port, print, print, logger),
    _ => new ChannelReliableDataReceiver(port, print, logger),
};

receiver.Start();
Console.WriteLine("Press Enter to stop.");
Console.ReadLine();
// AllHandled is read after Close, as the tests also do.
receiver.Close();
Console.WriteLine($"AllHandled: {receiver.AllHandled}");
return 0;

class ConsoleLogger : ILogger
{
    public void WriteDebug(string info) => Console.WriteLine($"debug: {info}");
    public void WriteInfo(string info) => Console.WriteLine($"info: {info}");
    public void WriteError(Exception ex) => Console.WriteLine($"error: {ex.Message}");
}
