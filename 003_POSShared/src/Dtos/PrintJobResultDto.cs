/*
 * Returns the outcome of a print request: acceptance, job id, queue time, status and messages,
 * whether the bridge is online, and an optional PrintRouteDto.
 */
namespace POS.Shared.Dtos;

public class PrintJobResultDto
{
    public string BridgeStatusMessage { get; set; } = string.Empty;
    public int Copies { get; set; }
    public string DispatchTarget { get; set; } = string.Empty;
    public bool IsAccepted { get; set; }
    public bool IsBridgeOnline { get; set; }
    public string Message { get; set; } = string.Empty;
    public int PrintJobId { get; set; }
    public DateTime QueuedAt { get; set; }
    /// <summary>
    /// RequiresBrowserPrint is a flag of its own, set apart from IsAccepted.
    /// </summary>
    public bool RequiresBrowserPrint { get; set; }
    public PrintRouteDto? Route { get; set; }
    public string Status { get; set; } = string.Empty;
}
