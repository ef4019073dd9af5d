/*
 * Holds only a variant's id, name and active flag.
 */
namespace POS.Shared.Dtos;

public class ProductVariantNameDto
{
    public int Id { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
}
