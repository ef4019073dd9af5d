/*
 * Declares recording an operation by entity type, action, key and an untyped payload; the returned
 * Guid is nullable.
 */
namespace POS.Application.Interfaces.Services;

public interface IOfflineOperationRecorder
{
    Task<Guid?> RecordAsync(
        string entityType,
        string action,
        string entityKey,
        object payload,
        CancellationToken cancellationToken = default);
}
