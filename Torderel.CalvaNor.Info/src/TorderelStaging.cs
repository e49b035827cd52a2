using System.Text.Json;

namespace Torderel.CalvaNor.Info;

public static class TorderelStaging
{
    /// <summary>
    /// The stage file beside the program. An installation for a stage other than production holds
    /// one; it maps configured base addresses to the stage's own, e.g.
    /// { "https://login.torderel.example/": "https://login-test.torderel.example/" }.
    /// </summary>
    private const string StageFileName = "TorderelStaging.json";

    /// <summary>
    /// Returns the address for the current stage: the configured address with the first matching
    /// base address of the stage file replaced; an address that no entry matches stays as it is.
    /// </summary>
    /// <exception cref="FileNotFoundException">There is no stage file: no stage applies, and callers
    /// use the configured address as written.</exception>
    public static Uri GetStageSpecificUri(string address)
    {
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, StageFileName));
        var baseAddresses = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
        foreach (var (configured, staged) in baseAddresses)
        {
            if (address.StartsWith(configured, StringComparison.OrdinalIgnoreCase))
            {
                return new Uri(staged + address.Substring(configured.Length));
            }
        }
        return new Uri(address);
    }
}
