/*
 * Gives Entity Framework a snapshot to compare against when adding migrations; it holds only the
 * product version annotation and no entity types.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    internal class PosDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "9.0.15");
        }
    }
}
