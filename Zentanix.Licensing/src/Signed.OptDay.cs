using System.Text.Json;

namespace Zentanix.Licensing;

public static partial class Signed
{
    /// <summary>
    /// An optional yyyy-MM-dd day. A missing or null property succeeds with null; a present value
    /// that is not a string or not a real day fails.
    /// </summary>
    private static bool OptDay(JsonElement o, string name, out string? result)
    {
        if (!OptString(o, name, out result)) return false;
        return result is null || AccessRules.ParseDay(result) is not null;
    }
}
