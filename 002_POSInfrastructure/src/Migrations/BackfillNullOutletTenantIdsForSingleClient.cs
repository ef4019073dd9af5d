/*
 * Gives outlets with a NULL ClientTenantId the id of the only client tenant, stamping UpdatedAt,
 * when the ClientTenants table holds exactly one row.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260506123000_BackfillNullOutletTenantIdsForSingleClient")]
public class BackfillNullOutletTenantIdsForSingleClient : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // This count includes inactive tenants, so a single inactive client still receives the
        // outlets, while any second row of any status skips the update.
        migrationBuilder.Sql("""
            IF (SELECT COUNT(1) FROM dbo.ClientTenants) = 1
            BEGIN
                DECLARE @OnlyClientId int;
                SELECT TOP (1) @OnlyClientId = Id FROM dbo.ClientTenants ORDER BY Id;

                UPDATE dbo.Outlets
                SET ClientTenantId = @OnlyClientId,
                    UpdatedAt = SYSUTCDATETIME()
                WHERE ClientTenantId IS NULL;
            END
            """);
    }

    /// <summary>
    /// Empty, so reverting leaves the assigned tenant ids in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
