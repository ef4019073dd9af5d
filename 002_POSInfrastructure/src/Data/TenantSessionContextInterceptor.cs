using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Diagnostics;
using POS.Application.Interfaces.Services;

namespace POS.Infrastructure.Data;

/// <summary>
/// Gives the connection of PosDbContext the caller's SESSION_CONTEXT, which the tenant row
/// security policy (Security.fn_TenantAccess) reads: ClientTenantId, NULL without a tenant, and
/// IsSuperAdmin, 1 for the super admin and 0 for everyone else. It is set each time the connection
/// opens, whether EF or a repository's own command opens it, because a pooled connection comes
/// back with its session context cleared.
/// </summary>
public class TenantSessionContextInterceptor : DbConnectionInterceptor
{
    private readonly ICurrentUserContext _currentUser;

    public TenantSessionContextInterceptor(ICurrentUserContext currentUser)
    {
        _currentUser = currentUser;
    }

    public override DbConnection ConnectionCreated(ConnectionCreatedEventData eventData, DbConnection result)
    {
        result.StateChange += (_, change) =>
        {
            if (change.CurrentState == ConnectionState.Open)
            {
                SetSessionContext(result);
            }
        };
        return result;
    }

    private void SetSessionContext(DbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
EXEC sys.sp_set_session_context @key=N'ClientTenantId', @value=@ClientTenantId;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=@IsSuperAdmin;
""";
        command.Parameters.Add(new SqlParameter("@ClientTenantId", SqlDbType.Int) { Value = (object?)_currentUser.ClientTenantId ?? DBNull.Value });
        command.Parameters.Add(new SqlParameter("@IsSuperAdmin", SqlDbType.Int) { Value = _currentUser.IsSuperAdmin ? 1 : 0 });
        command.ExecuteNonQuery();
    }
}
