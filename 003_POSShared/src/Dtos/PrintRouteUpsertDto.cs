/*
 * Carries the editable fields of a print route for create or update; it has every field of
 * PrintRouteDto except OutletName.
 */
namespace POS.Shared.Dtos;

public class PrintRouteUpsertDto
{
    /// <summary>
    /// Id is an int that starts at zero when not set.
    /// </summary>
    public int Id { get; set; }
    public string Address { get; set; } = string.Empty;
    public string CategoryIdsCsv { get; set; } = string.Empty;
    public string ConnectionType { get; set; } = string.Empty;
    /// <summary>
    /// Copies, FontScale, LineWidthChars, PrintDensity and SafeWidthMm are plain ints that start at
    /// zero, and this type sets no range on them.
    /// </summary>
    public int Copies { get; set; }
    public string CounterName { get; set; } = string.Empty;
    public string DeviceAlias { get; set; } = string.Empty;
    public int FontScale { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public int LineWidthChars { get; set; }
    public int? OutletId { get; set; }
    public string PaperProfile { get; set; } = string.Empty;
    public int PrintDensity { get; set; }
    public string PrintTemplate { get; set; } = string.Empty;
    public string PrintType { get; set; } = string.Empty;
    public string PrinterName { get; set; } = string.Empty;
    public string RouteName { get; set; } = string.Empty;
    public int SafeWidthMm { get; set; }
    public string ServiceMode { get; set; } = string.Empty;
    public string StationName { get; set; } = string.Empty;
}
