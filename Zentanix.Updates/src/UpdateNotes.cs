using System.Collections.Generic;
using System.Linq;

namespace Zentanix.Updates;

// The release notes as the server wrote them, split into trimmed, non-empty lines.
// Showing them and checking them take them apart the same way, which is why both go through this.
public static class UpdateNotes
{
    /// <summary>
    /// Splits on "\n" only. Trim removes a leftover "\r", so CRLF text gives the same lines.
    /// </summary>
    public static List<string> ToLines(string text) =>
        [.. text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)];
}
