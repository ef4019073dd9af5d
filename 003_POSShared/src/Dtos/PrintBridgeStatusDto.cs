/*
 * Reports a bridge's state for an outlet: an online flag, the seconds since it was last seen, its
 * printers and its allowed targets.
 */
namespace POS.Shared.Dtos;

public class PrintBridgeStatusDto
{
    public List<string> AllowedTargets { get; set; } = new();
    public string DefaultPrinterName { get; set; } = string.Empty;
    public bool IsOnline { get; set; }
    public List<string> LocalPrinters { get; set; } = new();
    public string BridgeName { get; set; } = string.Empty;
    /// <summary>
    /// LastSeenAgeSeconds holds an age as an int, not a timestamp.
    /// </summary>
    public int LastSeenAgeSeconds { get; set; }
    public int OutletId { get; set; }
}
