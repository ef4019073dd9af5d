/*
 * Carries CategoryDto's fields except OutletName, ParentCategoryName and the two counts.
 */
namespace POS.Shared.Dtos;

public class CategoryUpsertDto
{
    public int Id { get; set; }
    public int? ClientTenantId { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
    public int? OutletId { get; set; }
    public int? ParentCategoryId { get; set; }
}
