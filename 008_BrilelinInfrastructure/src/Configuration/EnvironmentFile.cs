/*
 * Copies KEY=VALUE lines from an optional .env file under the application root into process
 * environment variables, never replacing a variable that is already set.
 */
namespace Brilelin.Infrastructure.Configuration;

public static class EnvironmentFile
{
    public static void Load(string applicationRoot)
    {
        var path = Path.Combine(applicationRoot, ".env");
        if (!File.Exists(path))
        {
            return;
        }

        foreach (var rawLine in File.ReadLines(path))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // Drops a leading "export " (7 characters) so shell-style lines parse the same way.
            if (line.StartsWith("export ", StringComparison.Ordinal)) line = line[7..].TrimStart();
            var separator = line.IndexOf('=');
            // Skips lines with no '=' (-1) or an empty key ("=x" gives 0).
            if (separator <= 0) continue;
            var key = line[..separator].Trim();
            if (Environment.GetEnvironmentVariable(key) is not null) continue;
            var value = line[(separator + 1)..].Trim();
            // Removes one pair of matching outer quotes only, so 'a" stays as is.
            if (value.Length >= 2 && ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
                value = value[1..^1];
            Environment.SetEnvironmentVariable(key, value);
        }
    }
}
