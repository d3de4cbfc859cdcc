using Npgsql;

namespace VelteDor.Auth.Configuration;

/// <summary>
/// Deployment settings, read from environment variables. A blank value counts as unset, so an
/// empty line in a service file does not override a default.
/// </summary>
public static class DeploymentConfig
{
    public static string? Get(string key)
    {
        var value = Environment.GetEnvironmentVariable(key);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public static string GetOrDefault(string key, string defaultValue) => Get(key) ?? defaultValue;

    public static string Require(string key, string what)
        => Get(key) ?? throw new InvalidOperationException($"Environment variable {key} is not set: it is the {what}.");

    /// <summary>
    /// DB_CONNECTION_STRING when set; else a connection string built from DB_HOST, DB_PORT,
    /// DB_NAME, DB_USER and DB_PASSWORD, but only when DB_PASSWORD is set; else null (no
    /// database).
    /// </summary>
    public static string? TryResolveConnectionString()
    {
        var connectionString = Get("DB_CONNECTION_STRING");
        if (connectionString != null)
            return connectionString;

        var password = Get("DB_PASSWORD");
        if (password == null)
            return null;

        return new NpgsqlConnectionStringBuilder
        {
            Host = GetOrDefault("DB_HOST", "localhost"),
            Port = int.Parse(GetOrDefault("DB_PORT", "5432")),
            Database = GetOrDefault("DB_NAME", "drift_quest"),
            Username = GetOrDefault("DB_USER", "postgres"),
            Password = password
        }.ConnectionString;
    }
}
