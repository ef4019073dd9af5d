/*
 * Installs, and on rollback removes, a stored procedure that deletes one staff user together with
 * its auth sessions and outlet links in a single transaction.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260501093000_AddStaffUserDelete")]
    public class AddStaffUserDelete : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Sessions and outlet links are deleted before the StaffUsers row so nothing still
            // points at it. An unknown Id raises error 51000, and XACT_ABORT with the CATCH
            // rollback undoes any partial delete.
            migrationBuilder.Sql(
                @"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_DeleteStaffUser
    @Id int
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (SELECT 1 FROM dbo.StaffUsers WHERE Id = @Id)
        BEGIN
            THROW 51000, 'Staff user was not found.', 1;
        END

        DELETE FROM dbo.AuthSessions WHERE StaffUserId = @Id;
        DELETE FROM dbo.StaffUserOutlets WHERE StaffUserId = @Id;
        DELETE FROM dbo.StaffUsers WHERE Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_DeleteStaffUser;");
        }
    }
}
