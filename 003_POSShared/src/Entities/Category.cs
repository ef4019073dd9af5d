/*
 * A category that can nest: ParentCategoryId links to another Category and SubCategories holds its
 * children, while Products holds the products assigned to it. ClientTenantId and OutletId are both
 * nullable, and both lists start empty.
 */
namespace POS.Shared.Entities;

public class Category
{
    public int Id { get; set; }
    public int? ClientTenantId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
    public Outlet? Outlet { get; set; }
    public int? OutletId { get; set; }
    public Category? ParentCategory { get; set; }
    public int? ParentCategoryId { get; set; }
    public ICollection<Product> Products { get; set; } = new List<Product>();
    public ICollection<Category> SubCategories { get; set; } = new List<Category>();
    public DateTime? UpdatedAt { get; set; }
}
