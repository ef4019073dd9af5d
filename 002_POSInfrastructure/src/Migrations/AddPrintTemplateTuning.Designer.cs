using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Runs after AddReceiptPrintProfiles, whose PrintRoutes.PaperProfile its procedures read, and
/// after AddPrintJobClaimProcedure and AddPrintJobRetentionCleanup, whose procedures it replaces.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260706173000_AddPrintTemplateTuning")]
public partial class AddPrintTemplateTuning
{
}
