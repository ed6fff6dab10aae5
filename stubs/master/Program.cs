// Stand-in for the NEMESIS Master device server (see MasterStub.cs).
// dotnet run --project stubs/master -- [--port 8443]
// Commands on stdin: "link" (new one-time code), "devices", or "<type> [message]" to queue a command
// for every enrolled device, e.g. "notify Bitte neu starten".
using SecManager.Stubs.Master;

var port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).FirstOrDefault(8443);
using var master = new MasterStub(port, Console.WriteLine);
Console.WriteLine($"NEMESIS Master (Stand-in) auf {master.Url}");
Console.WriteLine("Fingerabdruck: " + master.Fingerprint);
Console.WriteLine("Anmeldelink:   " + master.NewLink());
while (true)
{
    var line = Console.ReadLine();
    if (line == null) { await Task.Delay(Timeout.Infinite); continue; }
    var parts = line.Trim().Split(' ', 2);
    switch (parts[0])
    {
        case "": break;
        case "link": Console.WriteLine("Anmeldelink:   " + master.NewLink()); break;
        case "devices":
            foreach (var d in master.Devices)
                Console.WriteLine($"{d.Name} ({d.Platform}): {d.Status}, zuletzt {d.LastSeen:g}, " +
                    string.Join(", ", d.Posture.Select(p => p.Key + "=" + p.Value)));
            break;
        default:
            Console.WriteLine($"Befehl „{parts[0]}“ für {master.Queue(parts[0], parts.ElementAtOrDefault(1))} Gerät(e) eingereiht.");
            break;
    }
}
