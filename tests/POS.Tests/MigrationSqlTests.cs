using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using POS.Infrastructure.Data;

namespace POS.Tests;

public class MigrationSqlTests
{
    /// <summary>
    /// No SQL Server runs here, so every migration EF discovers is turned into the SQL the SQL
    /// Server provider would send, and each command is parsed as T-SQL. Nothing connects.
    /// </summary>
    [Fact]
    public void EveryMigrationGeneratesParsableSqlServerSql()
    {
        DbContextOptions<PosDbContext> options = new DbContextOptionsBuilder<PosDbContext>()
            .UseSqlServer("Server=none;Database=none")
            .Options;
        using PosDbContext context = new(options);
        IMigrationsAssembly migrations = context.GetService<IMigrationsAssembly>();
        IMigrationsSqlGenerator generator = context.GetService<IMigrationsSqlGenerator>();
        TSql180Parser parser = new(initialQuotedIdentifiers: true);
        List<string> errors = new();

        foreach ((string id, System.Reflection.TypeInfo type) in migrations.Migrations)
        {
            // UpOperations and DownOperations run Up and Down against a MigrationBuilder for the
            // provider given here.
            Migration migration = migrations.CreateMigration(type, "Microsoft.EntityFrameworkCore.SqlServer");
            foreach (MigrationCommand command in generator.Generate(migration.UpOperations).Concat(generator.Generate(migration.DownOperations)))
            {
                parser.Parse(new StringReader(command.CommandText), out IList<ParseError> parseErrors);
                errors.AddRange(parseErrors.Select(error => $"{id} (line {error.Line}): {error.Message}"));
            }
        }

        Assert.NotEmpty(migrations.Migrations);
        Assert.True(errors.Count == 0, string.Join(Environment.NewLine, errors));
    }
}
