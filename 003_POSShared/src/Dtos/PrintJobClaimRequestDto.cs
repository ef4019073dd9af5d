/*
 * Names the bridge that makes a print job claim; BridgeName starts empty.
 */
namespace POS.Shared.Dtos;

public class PrintJobClaimRequestDto
{
    public string BridgeName { get; set; } = string.Empty;
}
