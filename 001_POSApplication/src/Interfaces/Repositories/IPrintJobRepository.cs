/*
 * Declares the print job queue and print bridge store. Jobs are created, claimed by id, listed as
 * pending or recent, and moved through statuses. Bridges send heartbeats and can be stopped. Old
 * jobs are purged under retention settings that can be read and saved.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Repositories;

public interface IPrintJobRepository
{
    Task<PrintJobDto> CreateAsync(PrintJobDto job, CancellationToken cancellationToken = default);
    /// <summary>
    /// The claim result is nullable, so a caller must handle a job that it did not get.
    /// </summary>
    Task<PrintJobDto?> ClaimAsync(int id, PrintJobClaimRequestDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// take defaults to 25 for pending jobs and to 100 for recent ones, where status defaults to an
    /// empty string.
    /// </summary>
    Task<List<PrintJobDto>> GetPendingAsync(int? outletId = null, int take = 25, CancellationToken cancellationToken = default);
    Task<List<PrintJobDto>> GetRecentAsync(int? outletId = null, string status = "", int take = 100, CancellationToken cancellationToken = default);
    Task<PrintJobRetentionSettingsDto> GetRetentionSettingsAsync(int? outletId = null, CancellationToken cancellationToken = default);
    Task<List<PrintBridgeStatusDto>> GetBridgeStatusesAsync(int? outletId = null, CancellationToken cancellationToken = default);
    Task<PrintBridgeStatusDto> SaveBridgeHeartbeatAsync(PrintBridgeHeartbeatDto request, CancellationToken cancellationToken = default);
    Task<PrintBridgeStatusDto> StopBridgeAsync(string bridgeName, CancellationToken cancellationToken = default);
    /// <summary>
    /// Default retention keeps printed jobs for 24 hours and failed jobs for 7 days, with maxRows
    /// defaulting to 5000; the method returns an int.
    /// </summary>
    Task<int> PurgeAsync(int? outletId = null, int printedRetentionHours = 24, int failedRetentionDays = 7, int maxRows = 5000, CancellationToken cancellationToken = default);
    Task<PrintJobRetentionSettingsDto> SaveRetentionSettingsAsync(PrintJobRetentionSettingsDto settings, CancellationToken cancellationToken = default);
    Task<PrintJobDto?> UpdateStatusAsync(int id, PrintJobStatusUpdateDto request, CancellationToken cancellationToken = default);
}
