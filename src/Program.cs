/*
 * Starts the gateway by reading command-line options for the HTTP bind address and port and the
 * UDP game server endpoint. It then tries to build the database-backed auth and master stats
 * services when a connection string resolves, and falls back to proxy-only mode otherwise.
 * Everything is handed to WebSocketGateway, whose RunAsync is awaited until it finishes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using VelteDor.Auth;
using VelteDor.Auth.Configuration;
using VelteDor.Auth.Security;
using VelteDor.Auth.Services;
using VelteDor.Data;
using VelteDor.Data.Services;

namespace VelteDor.Gateway;

class Program
{
    static async Task<int> Main(string[] args)
    {
        // Parse command line arguments
        var options = ParseArgs(args);

        // Game auth website (HTTP) configuration
        var authBind = options.GetValueOrDefault("bind", "127.0.0.1");
        // GetIntArg falls back to 8081 when --port is absent or not an integer, so "--port abc"
        // gives 8081.
        var authPort = GetIntArg(options, "port", 8081);

        // Game server (UDP) configuration
        var gameServerHost = options.GetValueOrDefault("gameserverhost", "127.0.0.1");
        var gameServerPort = GetIntArg(options, "gameserverport", 25312);

        // Only the presence of these flags counts, so "--verbose false" still turns verbose output
        // on.
        var verbose = options.ContainsKey("verbose");
        var trace = options.ContainsKey("trace");

        Console.WriteLine("Drift Quest - WebSocket Gateway");
        Console.WriteLine("Version: 1.1 (with Auth)");
        Console.WriteLine();

        // Initialize auth if a database is configured (optional)
        var dbHost = DeploymentConfig.GetOrDefault("DB_HOST", "localhost");
        var dbPort = DeploymentConfig.GetOrDefault("DB_PORT", "5432");
        var dbName = DeploymentConfig.GetOrDefault("DB_NAME", "drift_quest");
        var resendApiKey = DeploymentConfig.GetOrDefault("RESEND_API_KEY", "");
        var defaultFromEmail = Environment.GetEnvironmentVariable("DEFAULT_FROM_EMAIL") ?? "Drift Quest <no-reply@mail.example>";
        var siteBrandName = Environment.GetEnvironmentVariable("SITE_BRAND_NAME") ?? "Drift Quest";
        var siteBaseUrl = Environment.GetEnvironmentVariable("SITE_BASE_URL") ?? "https://play.example";
        var emailRedirectUrl = Environment.GetEnvironmentVariable("EMAIL_VERIFY_REDIRECT_URL") ?? "https://www.site.example/account.html?verified=1";

        var connectionString = DeploymentConfig.TryResolveConnectionString();

        // Both stay null when no connection string resolves or setup throws before they are
        // assigned, and the gateway receives them as they are.
        AuthService? authService = null;
        MasterStatsService? masterStatsService = null;

        if (!string.IsNullOrWhiteSpace(connectionString))
        {
            try
            {
                var optionsBuilder = new DbContextOptionsBuilder<GameAuthDbContext>();
                optionsBuilder.UseNpgsql(connectionString);
                var dbContextFactory = new GameAuthDbContextFactory(optionsBuilder.Options);
                // Creates the tables on first start. A database that can't be reached throws
                // here, and the gateway goes on without auth.
                using (var db = dbContextFactory.CreateDbContext())
                    db.Database.EnsureCreated();

                var passwordHasher = new PasswordHasher();
                var tokenService = TokenService.FromConfiguration("VelteDor", "VelteDor", 15, 365);
                var emailService = new TransactionalEmailService(resendApiKey, defaultFromEmail, siteBrandName);
                // EMAIL_TOKEN_SECRET takes priority, and JWT_SECRET is required only when it is
                // absent; if Require throws, the catch below disables auth.
                var emailTokenSecret = DeploymentConfig.Get("EMAIL_TOKEN_SECRET")
                                       ?? DeploymentConfig.Require("JWT_SECRET", "signing key for email verification links (or set EMAIL_TOKEN_SECRET instead)");
                var emailVerificationTokenService = new EmailVerificationTokenService(emailTokenSecret);

                authService = new AuthService(dbContextFactory, passwordHasher, tokenService, emailService, emailVerificationTokenService, siteBaseUrl, emailRedirectUrl);
                masterStatsService = new MasterStatsService(
                    dbContextFactory,
                    new MasterStatsCache(TimeSpan.FromSeconds(5)));

                Console.WriteLine($"Auth enabled: connected to PostgreSQL at {dbHost}:{dbPort}/{dbName}");
                Console.WriteLine("Master Stats API enabled: /api/master-stats/*");
            }
            catch (Exception ex)
            {
                Console.WriteLine("WARNING: Failed to initialize auth: " + ex.Message);
                Console.WriteLine("Auth disabled - running in proxy-only mode");
            }
        }
        else
        {
            Console.WriteLine("Auth disabled (no database configured) - running in proxy-only mode");
        }

        var gateway = new WebSocketGateway(authBind, authPort, gameServerHost, gameServerPort, verbose, authService, masterStatsService, trace);
        // When RunAsync completes, the process exits with code 0; an exception from it propagates
        // out of Main.
        await gateway.RunAsync();
        return 0;
    }

    /// <summary>
    /// Only tokens starting with "--" become keys, and stray tokens are ignored. The next token is
    /// taken as the value unless it also starts with "--". For example, "--port 9000 --verbose"
    /// gives port=9000 and verbose=true, and a repeated key keeps its last value.
    /// </summary>
    static Dictionary<string, string> ParseArgs(string[] args)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--"))
            {
                // Keys are lowercased, and the dictionary also ignores case, so --Port and --port
                // land in the same entry.
                string key = args[i].Substring(2).ToLower();
                // A value that begins with "--" can't be passed, because it is read as the next
                // key.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                {
                    result[key] = args[i + 1];
                    i++;
                }
                else
                {
                    result[key] = "true";
                }
            }
        }
        return result;
    }

    static int GetIntArg(Dictionary<string, string> args, string key, int defaultValue)
    {
        if (args.ContainsKey(key) && int.TryParse(args[key], out int value))
        {
            return value;
        }
        return defaultValue;
    }
}
