// Stand-in for the Privitro account server, which cannot be had here; its sign-in is not rebuilt.
// Usage: dotnet run --project stubs/AccountServer -- http://127.0.0.1:5080/ <folder of character ZIPs>
using Privitro.AccountServer;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: AccountServer <address on 127.0.0.1> <folder of character ZIPs>");
    return 2;
}

using var server = new StandInAccountServer(new Uri(args[0]), args[1]);
server.Start();
Console.WriteLine($"Stand-in account server on {args[0]}, serving {args[1]}. Press Enter to stop.");
Console.ReadLine();
return 0;
