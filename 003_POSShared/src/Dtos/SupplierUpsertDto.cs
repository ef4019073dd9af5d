namespace POS.Shared.Dtos;

/// <summary>
/// Write shape of a supplier with the same fields as SupplierDto, except that Address is a non-null
/// string defaulting to empty. Id is zero when unset.
/// </summary>
public class SupplierUpsertDto
{
    public int Id { get; set; }
    public string Address { get; set; } = string.Empty;
    public string Gstin { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
}
