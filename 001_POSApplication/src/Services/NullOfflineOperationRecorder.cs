/*
 * Records nothing: every call completes at once with a null operation id, whatever the arguments.
 */
using POS.Application.Interfaces.Services;

namespace POS.Application.Services;

public sealed class NullOfflineOperationRecorder : IOfflineOperationRecorder
{
    public Task<Guid?> RecordAsync(
        string entityType,
        string action,
        string entityKey,
        object payload,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<Guid?>(null);
}
