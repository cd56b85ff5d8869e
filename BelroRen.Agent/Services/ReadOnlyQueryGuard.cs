/*
 * Rejects a query with InvalidOperationException unless its IsReadOnly flag is set, its trimmed
 * text starts with SELECT or WITH, and none of the listed write keywords appears anywhere in it.
 */
using BelroRen.Shared.Integration;

namespace BelroRen.Agent.Services;

internal static class ReadOnlyQueryGuard
{
    private static readonly string[] ForbiddenTokens =
    [
        "INSERT", "UPDATE", "DELETE", "MERGE", "ALTER", "DROP", "TRUNCATE", "EXEC", "CREATE"
    ];

    public static void Validate(EnterpriseReadQuery query)
    {
        if (!query.IsReadOnly)
        {
            throw new InvalidOperationException("Enterprise agent only executes read-only queries.");
        }

        var normalized = query.SqlText.Trim();
        if (!normalized.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)
            && !normalized.StartsWith("WITH", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Enterprise ERP queries must begin with SELECT or WITH.");
        }

        // Matching is by substring and ignores case, covering identifiers and literals too:
        // "SELECT CreatedOn FROM t" is rejected because it contains CREATE.
        if (ForbiddenTokens.Any(token => normalized.Contains(token, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Enterprise ERP queries cannot contain write operations.");
        }
    }
}
