/*
 * Builds the verification email from the code and the link, then posts it as JSON to the email API
 * with the key as a bearer token. With a blank key it prints the email to the console instead. A
 * non-success answer throws, and the exception reaches the caller of SendVerificationEmailAsync.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using VelteDor.Auth.Configuration;

namespace VelteDor.Auth.Services;

/// <summary>
/// Sends account emails through Resend's HTTP API. Without an API key (a developer machine) the
/// email is written to the console instead, so registration still works end to end.
/// </summary>
public class TransactionalEmailService
{
    /// <summary>
    /// A single static client is shared by every instance. A request that takes more than 15
    /// seconds is cancelled and throws.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly string _apiKey;
    private readonly string _fromEmail;
    private readonly string _brandName;
    private readonly string _apiUrl;

    public TransactionalEmailService(string apiKey, string fromEmail, string brandName)
    {
        _apiKey = apiKey;
        _fromEmail = fromEmail;
        _brandName = brandName;
        // RESEND_API_URL replaces the base when set. The trailing '/' is trimmed so that "/emails"
        // is appended with a single slash.
        _apiUrl = DeploymentConfig.GetOrDefault("RESEND_API_URL", "https://api.resend.com").TrimEnd('/');
    }

    public Task SendVerificationEmailAsync(string toEmail, string username, string code, string verifyLink)
    {
        var subject = $"{_brandName}: your verification code is {code}";
        var text = $"Hi {username},\n\nYour {_brandName} verification code is {code}. It is valid for 15 minutes.\n\n"
                   + $"Or open this link to finish creating your account:\n{verifyLink}\n\n"
                   + "If you did not ask for an account, ignore this email.";
        return SendAsync(toEmail, subject, text);
    }

    private async Task SendAsync(string toEmail, string subject, string text)
    {
        // A whitespace-only key counts as missing, the same rule DeploymentConfig applies to its
        // values.
        if (string.IsNullOrWhiteSpace(_apiKey))
        {
            Console.WriteLine($"[Email] RESEND_API_KEY is not set, not sent. To: {toEmail} | Subject: {subject}\n{text}");
            return;
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, _apiUrl + "/emails")
        {
            Content = JsonContent.Create(new { from = _fromEmail, to = new[] { toEmail }, subject, text })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        using var response = await Http.SendAsync(request);
        // A failing status throws with the status number and the response body in the message.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Email API answered {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
    }
}
