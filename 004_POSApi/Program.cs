using Microsoft.Data.SqlClient;
using POS.Api;
using POS.Api.Endpoints;
using POS.Application;
using POS.Application.Interfaces.Services;
using POS.Infrastructure;
using POS.Shared.Exceptions;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddApplication();
builder.Services.AddInfrastructure(builder.Configuration);
builder.Services.AddScoped<CurrentUserContext>();
builder.Services.AddScoped<ICurrentUserContext>(provider => provider.GetRequiredService<CurrentUserContext>());

var app = builder.Build();

// Every request but login and the guests' digital menu needs the session of its bearer token; the
// session user becomes the request's CurrentUserContext. Business rule faults and the errors the
// stored procedures raise themselves (THROW 50000 and up) answer 400, refused actions 403, each with
// its message.
app.Use(async (context, next) =>
{
    try
    {
        var path = context.Request.Path;
        if (!path.StartsWithSegments("/api/auth/login") && !path.StartsWithSegments("/api/digital-menu"))
        {
            var user = await context.RequestServices.GetRequiredService<IOwnerAdminService>()
                .GetSessionUserAsync(ApiEndpoints.BearerToken(context), context.RequestAborted);
            if (user is null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            context.RequestServices.GetRequiredService<CurrentUserContext>().SetUser(user);
        }
        await next(context);
    }
    catch (Exception ex) when (ex is BusinessRuleException or SqlException { Number: >= 50000 })
    {
        await Results.BadRequest(new { message = ex.Message }).ExecuteAsync(context);
    }
    catch (UnauthorizedAccessException ex)
    {
        await Results.Json(new { message = ex.Message }, statusCode: StatusCodes.Status403Forbidden).ExecuteAsync(context);
    }
});

app.MapApiEndpoints();

app.Run();

public partial class Program;
