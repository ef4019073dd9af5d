/*
 * Maps the login, session, logout and guest digital-menu routes, then hands the rest of /api to
 * the sales, stock, order and admin mapping extensions. Each handler passes its arguments and the
 * request's cancellation token straight to an injected service. The session and logout routes,
 * like the request middleware, read the caller's token through BearerToken.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Endpoints;

/// <summary>
/// Maps one route for each member of every service a client calls, grouped by service under /api.
/// </summary>
public static class ApiEndpoints
{
    public static IEndpointRouteBuilder MapApiEndpoints(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api");

        var auth = api.MapGroup("/auth");
        auth.MapPost("/login", (LoginRequestDto request, IOwnerAdminService service, CancellationToken ct) => service.LoginAsync(request, ct));
        auth.MapGet("/session", (HttpContext context, IOwnerAdminService service, CancellationToken ct) => service.GetSessionUserAsync(BearerToken(context), ct));
        auth.MapPost("/logout", (HttpContext context, IOwnerAdminService service, CancellationToken ct) => service.LogoutAsync(BearerToken(context), ct));

        var menu = api.MapGroup("/digital-menu");
        // The :int constraint means a non-numeric outletId matches neither menu route.
        menu.MapGet("/{outletId:int}/{tableCode}", (int outletId, string tableCode, IDigitalMenuService service, CancellationToken ct) => service.GetMenuAsync(outletId, tableCode, ct));
        menu.MapPost("/{outletId:int}/orders", (int outletId, DigitalMenuOrderRequestDto request, IDigitalMenuService service, CancellationToken ct) => service.SubmitOrderAsync(outletId, request, ct));

        api.MapSalesEndpoints();
        api.MapStockEndpoints();
        api.MapOrderEndpoints();
        api.MapAdminEndpoints();
        return app;
    }

    /// <summary>
    /// The session token of an "Authorization: Bearer token" header, or an empty string.
    /// </summary>
    public static string BearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        // Example: "bearer  abc " yields "abc", since the prefix check ignores case and Trim drops
        // the extra spaces; "Basic xyz" or a missing header yields an empty string.
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : string.Empty;
    }
}
