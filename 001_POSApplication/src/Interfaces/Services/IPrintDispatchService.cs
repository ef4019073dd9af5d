/*
 * Declares the print job queue contract: dispatching jobs, claiming them by id, listing pending
 * and recent jobs, updating status, and purging old ones. It also records heartbeats and stops for
 * print bridges identified by name. ClaimAsync and UpdateStatusAsync return nullable jobs.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IPrintDispatchService
{
    Task<PrintJobResultDto> DispatchAsync(PrintJobRequestDto request, CancellationToken cancellationToken = default);
    Task<PrintJobDto?> ClaimAsync(int id, PrintJobClaimRequestDto request, CancellationToken cancellationToken = default);
    Task<List<PrintJobDto>> GetPendingAsync(int? outletId = null, int take = 25, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pending lists default to 25 rows. Recent lists default to 100 rows and an empty status
    /// string.
    /// </summary>
    Task<List<PrintJobDto>> GetRecentAsync(int? outletId = null, string status = "", int take = 100, CancellationToken cancellationToken = default);
    Task<PrintJobRetentionSettingsDto> GetRetentionSettingsAsync(int? outletId = null, CancellationToken cancellationToken = default);
    Task<List<PrintBridgeStatusDto>> GetBridgeStatusesAsync(int? outletId = null, CancellationToken cancellationToken = default);
    Task<PrintBridgeStatusDto> SaveBridgeHeartbeatAsync(PrintBridgeHeartbeatDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Bridges are stopped by name, and the result may be null.
    /// </summary>
    Task<PrintBridgeStatusDto?> StopBridgeAsync(string bridgeName, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns an int. When arguments are omitted, the limits are 24 hours for printed jobs, 7 days
    /// for failed jobs and 5000 rows. These defaults are not tied to the saved retention settings.
    /// </summary>
    Task<int> PurgeAsync(int? outletId = null, int printedRetentionHours = 24, int failedRetentionDays = 7, int maxRows = 5000, CancellationToken cancellationToken = default);
    Task<PrintJobRetentionSettingsDto> SaveRetentionSettingsAsync(PrintJobRetentionSettingsDto settings, CancellationToken cancellationToken = default);
    Task<PrintJobDto?> UpdateStatusAsync(int id, PrintJobStatusUpdateDto request, CancellationToken cancellationToken = default);
}
