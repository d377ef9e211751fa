// A plain stand-in for the maker's servers, for running and testing the programs on this PC.
// It is not the maker's software: it serves on 127.0.0.1 only, on the port it is given.
//
//   StandInServers license PORT     the license server stand-in (always refuses a license)
//   StandInServers feedback PORT [DIR]   the feedback server stand-in (keeps what it is sent in DIR)

using StandInServers;

IDisposable? server = args.Length >= 2 && int.TryParse(args[1], out int port)
    ? args[0] switch
    {
        "license" => LicenseServer.Start(port),
        "feedback" => FeedbackServer.Start(port, args.Length > 2 ? args[2] : null),
        _ => null,
    }
    : null;
if (server is null)
{
    Console.Error.WriteLine("usage: StandInServers license PORT | feedback PORT [DIR]");
    return 2;
}

using (server)
{
    Console.WriteLine($"{args[0]} stand-in on http://127.0.0.1:{args[1]}/ - Ctrl+C stops it");
    var stop = new ManualResetEventSlim();
    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
    stop.Wait();
}
return 0;
