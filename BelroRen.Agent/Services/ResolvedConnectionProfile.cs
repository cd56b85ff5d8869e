/*
 * Carries one set of connection settings as an immutable value.
 */
namespace BelroRen.Agent.Services;

/// <summary>
/// Two instances are equal when all five values match.
/// </summary>
internal sealed record ResolvedConnectionProfile(
    string Provider,
    string ConnectionString,
    string DataSource,
    string DatabaseName,
    bool IntegratedSecurity);
