// Stand-in for Resend's email API, for local runs: nothing is delivered. POST /emails with a
// bearer key prints the email and answers with a new id; without a key it answers 401. Point
// the gateway at it with RESEND_API_URL=http://127.0.0.1:8025.
namespace VelteDor.Stubs;

public static class ResendStub
{
    public static Task RunAsync(int port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.MapPost("/emails", async (HttpRequest request) =>
        {
            var authorization = request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ") || authorization.Length <= "Bearer ".Length)
                return Results.Json(new { name = "missing_api_key", message = "Missing API key in the authorization header." }, statusCode: 401);

            var email = await request.ReadFromJsonAsync<Email>();
            var id = Guid.NewGuid();
            Console.WriteLine($"[Mail] email {id} from {email?.From} to {string.Join(", ", email?.To ?? [])}\n"
                + $"Subject: {email?.Subject}\n{email?.Text}");
            return Results.Json(new { id });
        });

        Console.WriteLine($"[Mail] email API stand-in listening on http://127.0.0.1:{port}");
        return app.RunAsync();
    }

    private record Email(string? From, string[]? To, string? Subject, string? Text);
}
