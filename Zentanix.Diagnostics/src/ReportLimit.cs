using System.Text.RegularExpressions;

namespace Zentanix.Diagnostics;

/// <summary>
/// Lets through only the first few reports of each kind of fault, so one fault
/// repeating does not flood the project. A kind is the exception type and the
/// error text with its numbers masked.
/// </summary>
public sealed partial class ReportLimit
{
    /// <summary>
    /// A run like 1,024 or 3.5.2 becomes one "#", so "id 1,024" and "id 7" are the same kind.
    /// </summary>
    [GeneratedRegex(@"\d+(?:[.,]\d+)*")]
    private static partial Regex Numbers();

    private int _perKind;
    private readonly Dictionary<string, int> _sent;

    public ReportLimit(int perKind = 3)
    {
        _perKind = perKind;
        _sent = new Dictionary<string, int>();
    }

    public bool Allows(string text, Exception? e)
    {
        // A number in the wording is usually an id, and would make the same
        // fault into many kinds.
        var kind = e?.GetType().FullName + "|" + Numbers().Replace(text, "#");
        // The lock makes check and count one step, so two threads cannot both take a kind's last
        // report.
        lock (_sent)
        {
            var count = _sent.GetValueOrDefault(kind);
            // A perKind of zero or less lets nothing through.
            if (count >= _perKind) return false;
            _sent[kind] = count + 1;
            return true;
        }
    }
}
