/*
 * Sets the password hash of the AuthUsers row named superadmin with type SuperAdmin to a SHA2_256
 * digest computed inside SQL Server. If no row matches, nothing changes.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260430113000_FixSuperAdminPasswordHash")]
    public class FixSuperAdminPasswordHash : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"UPDATE dbo.AuthUsers
SET PasswordHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), N'SUPERADMIN_PASSWORD_PLACEHOLDER')),
    UpdatedAt = SYSUTCDATETIME()
WHERE UserName = 'superadmin'
  AND UserType = 'SuperAdmin';");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Unlike Up, this literal has no N prefix, so the digest is taken over its non-Unicode
            // code-page bytes rather than UTF-16, which gives a different hash for the same text.
            migrationBuilder.Sql(@"UPDATE dbo.AuthUsers
SET PasswordHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), 'SUPERADMIN_PASSWORD_PLACEHOLDER')),
    UpdatedAt = SYSUTCDATETIME()
WHERE UserName = 'superadmin'
  AND UserType = 'SuperAdmin';");
        }
    }
}
