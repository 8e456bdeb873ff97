/*
 * Resolves the default agent and account API endpoints. It uses ReleaseIdentity.Current's endpoint
 * when that is non-null, then a matching AssemblyMetadata entry, then a built-in constant. Each
 * URL list puts the chosen primary first and appends alternates from metadata, which are skipped
 * entirely for regional releases. All values are computed once when the type initializes.
 */
using System.Reflection;

namespace PhoenixGuardian.App;

public static class BuildConfig
{
    private const string AgentFallback = "https://bot.vendor.example/Phoenix%20Main/agent_api.php";
    private const string AccountFallback = "https://vendor.example/agent/api";
    private const string AgentAltFallback = "";
    private const string AccountAltFallback = "";

    /// <summary>
    /// Alternates may be separated by Latin or Arabic commas and semicolons. Entries are trimmed
    /// and case-insensitive duplicates are dropped, so primary "a" with "b; A ,b" gives ["a", "b"].
    /// </summary>
    private static IReadOnlyList<string> BuildList(string primary, string alts)
    {
        List<string> list = new();
        Add(primary);
        foreach (string s in (alts ?? string.Empty).Split(new[] { ';', ',', '،', '؛' },
                                                          StringSplitOptions.RemoveEmptyEntries))
            Add(s);
        return list;
        void Add(string s)
        {
            string t = (s ?? string.Empty).Trim();
            if (t.Length > 0 && !list.Contains(t, StringComparer.OrdinalIgnoreCase)) list.Add(t);
        }
    }

    private static string ResolveDefault(string metadataKey, string fallback)
    {
        try
        {
            // The first entry whose key matches case-insensitively and whose value is non-blank
            // wins. Any failure while reading attributes falls through to the fallback.
            foreach (AssemblyMetadataAttribute meta in Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                if (string.Equals(meta.Key, metadataKey, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(meta.Value))
                    return meta.Value.Trim();
            }
        }
        catch { }

        return fallback;
    }

    public static string DefaultAgentApiUrl { get; } = ReleaseIdentity.Current.AgentEndpoint ?? ResolveDefault("AgentApiUrl", AgentFallback);
    public static string DefaultAccountApiUrl { get; } = ReleaseIdentity.Current.AccountEndpoint ?? ResolveDefault("AccountApiUrl", AccountFallback);
    public static IReadOnlyList<string> DefaultAgentApiUrls { get; } = BuildList(DefaultAgentApiUrl, ReleaseIdentity.Current.IsRegional ? "" : ResolveDefault("AgentApiUrlAlt", AgentAltFallback));
    public static IReadOnlyList<string> DefaultAccountApiUrls { get; } = BuildList(DefaultAccountApiUrl, ReleaseIdentity.Current.IsRegional ? "" : ResolveDefault("AccountApiUrlAlt", AccountAltFallback));
    public const string HostListPublicKeyXml = "";

    public const string PlaceholderUrl = "https://your-domain.com/agent_api.php";
}
