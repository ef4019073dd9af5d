/*
 * Carries a unit of measure for create or update and adds a nullable ClientTenantId that
 * ProductUomDto does not have.
 */
namespace POS.Shared.Dtos;

public class ProductUomUpsertDto
{
    public int Id { get; set; }
    public int? ClientTenantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
}
