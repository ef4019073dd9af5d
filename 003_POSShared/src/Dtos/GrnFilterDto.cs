/*
 * Optional filters for listing GRNs; every field is nullable, so null leaves that criterion unset.
 */
namespace POS.Shared.Dtos;

public class GrnFilterDto
{
    public DateTime? FromDate { get; set; }
    public int? OutletId { get; set; }
    public string? Status { get; set; }
    public int? SupplierId { get; set; }
    public DateTime? ToDate { get; set; }
}
