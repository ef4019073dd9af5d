/*
 * Describes a category with optional tenant, outlet and parent links, plus the names resolved for
 * those links and product and subcategory counts.
 */
namespace POS.Shared.Dtos;

public class CategoryDto
{
    public int Id { get; set; }
    public int? ClientTenantId { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
    public int? OutletId { get; set; }
    public string? OutletName { get; set; }
    /// <summary>
    /// ParentCategoryId is nullable, so a null value marks a top-level category. ParentCategoryName
    /// is then null as well unless filled.
    /// </summary>
    public int? ParentCategoryId { get; set; }
    public string? ParentCategoryName { get; set; }
    public int ProductCount { get; set; }
    public int SubCategoryCount { get; set; }
}
