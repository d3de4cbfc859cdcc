namespace VelteDor.Stubs;

/// <summary>
/// Runs the stand-ins for the two outside servers the gateway talks to, for local runs:
/// the game server (UDP) and Resend's email API (HTTP).
///
///   --gameport N   UDP port of the game server stand-in (default 25312)
///   --mailport N   HTTP port of the email API stand-in (default 8025)
/// </summary>
class Program
{
    static async Task Main(string[] args)
    {
        var gamePort = GetIntArg(args, "--gameport", 25312);
        var mailPort = GetIntArg(args, "--mailport", 8025);
        await Task.WhenAll(new GameServerStub(gamePort).RunAsync(), ResendStub.RunAsync(mailPort));
    }

    static int GetIntArg(string[] args, string key, int defaultValue)
    {
        var i = Array.IndexOf(args, key);
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var value) ? value : defaultValue;
    }
}
