/*
 * Defines the natural-language database questions that are scoped by dashboard role.
 */
using BelroRen.Shared.Metadata;

namespace BelroRen.Mobile.Services;

public interface ITalkToDatabaseService
{
    /// <summary>
    /// Callers can check this first to tell whether any data sources are allocated to the role
    /// before they ask.
    /// </summary>
    Task<bool> HasAllocatedSourcesAsync(string dashboardRole, CancellationToken cancellationToken = default);

    Task<TalkToDatabaseAnswerResponse> AskAsync(
        string dashboardRole,
        string questionText,
        CancellationToken cancellationToken = default);
}
