/*
 * Exposes whether current work is a replay, with its optional operation id and reserved document
 * number.
 */
#nullable enable
namespace POS.Application.Interfaces.Services;

public interface IOutletReplayContext
{
    bool IsReplay { get; }
    Guid? OperationId { get; }
    string? ReservedDocumentNumber { get; }
}
