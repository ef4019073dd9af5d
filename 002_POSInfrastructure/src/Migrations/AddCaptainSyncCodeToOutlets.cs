/*
 * Adds a CaptainSyncCode column to Outlets, gives each empty row a generated code, then enforces
 * uniqueness with a filtered index. Each step first checks whether its object exists, so a rerun
 * skips finished work. Down undoes this in reverse order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260715103000_AddCaptainSyncCodeToOutlets")]
public class AddCaptainSyncCodeToOutlets : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The empty-string default lets NOT NULL apply to existing rows, and naming the constraint
        // lets Down find it.
        migrationBuilder.Sql(
            """
            IF COL_LENGTH(N'dbo.Outlets', N'CaptainSyncCode') IS NULL
                ALTER TABLE dbo.Outlets ADD CaptainSyncCode nvarchar(24) NOT NULL CONSTRAINT DF_Outlets_CaptainSyncCode DEFAULT N'';
            """);

        // Strips a new GUID's hyphens and keeps 8 hex digits, upper-cased, giving codes such as
        // CAP-1A2B3C4D (12 characters).
        migrationBuilder.Sql(
            """
            UPDATE dbo.Outlets
            SET CaptainSyncCode = CONCAT(N'CAP-', UPPER(LEFT(REPLACE(CONVERT(varchar(36), NEWID()), '-', ''), 8)))
            WHERE CaptainSyncCode = N'';
            """);

        // The filter excludes empty codes, so rows keeping the default do not collide.
        migrationBuilder.Sql(
            """
            IF NOT EXISTS (
                SELECT 1
                FROM sys.indexes
                WHERE name = N'IX_Outlets_CaptainSyncCode'
                    AND object_id = OBJECT_ID(N'dbo.Outlets')
            )
                CREATE UNIQUE INDEX IX_Outlets_CaptainSyncCode
                ON dbo.Outlets(CaptainSyncCode)
                WHERE CaptainSyncCode <> N'';
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index and default go first because SQL Server will not drop a column they depend on.
        migrationBuilder.Sql(
            """
            IF EXISTS (
                SELECT 1
                FROM sys.indexes
                WHERE name = N'IX_Outlets_CaptainSyncCode'
                    AND object_id = OBJECT_ID(N'dbo.Outlets')
            )
                DROP INDEX IX_Outlets_CaptainSyncCode ON dbo.Outlets;

            IF COL_LENGTH(N'dbo.Outlets', N'CaptainSyncCode') IS NOT NULL
            BEGIN
                IF OBJECT_ID(N'dbo.DF_Outlets_CaptainSyncCode', N'D') IS NOT NULL
                    ALTER TABLE dbo.Outlets DROP CONSTRAINT DF_Outlets_CaptainSyncCode;

                ALTER TABLE dbo.Outlets DROP COLUMN CaptainSyncCode;
            END;
            """);
    }
}
