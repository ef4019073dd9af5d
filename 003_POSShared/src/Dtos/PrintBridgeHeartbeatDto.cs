/*
 * Carries what a print bridge reports about itself: its name, machine, base API URL, local
 * printers, allowed targets, a message and a poll interval in seconds.
 */
namespace POS.Shared.Dtos;

public class PrintBridgeHeartbeatDto
{
    /// <summary>
    /// Both lists start empty, so an unset list reads as empty rather than null.
    /// </summary>
    public List<string> AllowedTargets { get; set; } = new();
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string BridgeName { get; set; } = string.Empty;
    public string DefaultPrinterName { get; set; } = string.Empty;
    public List<string> LocalPrinters { get; set; } = new();
    public string MachineName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public int PollSeconds { get; set; }
}
