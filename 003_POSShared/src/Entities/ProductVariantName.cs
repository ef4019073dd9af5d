/*
 * A named variant label with an active flag and creation and update times.
 */
namespace POS.Shared.Entities;

public class ProductVariantName
{
    public int Id { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
