/*
 * Extends the client tenant table with GST settings: a registered flag, a GSTIN and a legal name.
 * Each column is added only when missing, and each gets a default so that existing rows satisfy
 * NOT NULL. Up then copies each tenant's Name into any blank legal name, and Down removes the
 * three columns again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260621213000_AddClientGstConfiguration")]
public partial class AddClientGstConfiguration : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each COL_LENGTH guard lets Up rerun without error, and existing tenants start with
        // IsGstRegistered = 1 and an empty Gstin. The UPDATE is wrapped in EXEC so it is compiled
        // only when it runs, after LegalName exists. Its doubled quotes yield an empty literal,
        // and a NULL, empty or spaces-only value counts as blank, so a legal name of '  ' becomes
        // the tenant's Name.
        migrationBuilder.Sql(
            """
            IF COL_LENGTH('dbo.ClientTenants', 'IsGstRegistered') IS NULL
            BEGIN
                ALTER TABLE dbo.ClientTenants
                ADD IsGstRegistered bit NOT NULL
                    CONSTRAINT DF_ClientTenants_IsGstRegistered DEFAULT (1);
            END;

            IF COL_LENGTH('dbo.ClientTenants', 'Gstin') IS NULL
            BEGIN
                ALTER TABLE dbo.ClientTenants
                ADD Gstin nvarchar(30) NOT NULL
                    CONSTRAINT DF_ClientTenants_Gstin DEFAULT (N'');
            END;

            IF COL_LENGTH('dbo.ClientTenants', 'LegalName') IS NULL
            BEGIN
                ALTER TABLE dbo.ClientTenants
                ADD LegalName nvarchar(180) NOT NULL
                    CONSTRAINT DF_ClientTenants_LegalName DEFAULT (N'');
            END;

            EXEC(N'UPDATE dbo.ClientTenants
                   SET LegalName = Name
                   WHERE NULLIF(LTRIM(RTRIM(LegalName)), N'''') IS NULL;');
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Columns are dropped in the reverse order of Up. SQL Server will not drop a column that
        // is still bound to a default constraint, so each constraint is dropped first.
        migrationBuilder.Sql(
            """
            IF COL_LENGTH('dbo.ClientTenants', 'LegalName') IS NOT NULL
            BEGIN
                ALTER TABLE dbo.ClientTenants DROP CONSTRAINT IF EXISTS DF_ClientTenants_LegalName;
                ALTER TABLE dbo.ClientTenants DROP COLUMN LegalName;
            END;

            IF COL_LENGTH('dbo.ClientTenants', 'Gstin') IS NOT NULL
            BEGIN
                ALTER TABLE dbo.ClientTenants DROP CONSTRAINT IF EXISTS DF_ClientTenants_Gstin;
                ALTER TABLE dbo.ClientTenants DROP COLUMN Gstin;
            END;

            IF COL_LENGTH('dbo.ClientTenants', 'IsGstRegistered') IS NOT NULL
            BEGIN
                ALTER TABLE dbo.ClientTenants DROP CONSTRAINT IF EXISTS DF_ClientTenants_IsGstRegistered;
                ALTER TABLE dbo.ClientTenants DROP COLUMN IsGstRegistered;
            END;
            """);
    }
}
