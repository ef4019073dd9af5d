/*
 * Boots the real Program pipeline in memory through WebApplicationFactory and checks its session
 * gate.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace POS.Tests;

public class ApiStartTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;

    public ApiStartTests(WebApplicationFactory<Program> factory) => _factory = factory;

    [Fact]
    public async Task Routes_need_a_session_and_login_answers_the_service_message()
    {
        var client = _factory.CreateClient();

        // With no bearer token, the middleware answers 401 before any endpoint runs.
        var dashboard = await client.GetAsync("/api/dashboard");
        Assert.Equal(HttpStatusCode.Unauthorized, dashboard.StatusCode);

        // Login skips the session check, so its endpoint answers an empty user name with isSuccess
        // false and a message; the HTTP status is not asserted.
        var login = await client.PostAsJsonAsync("/api/auth/login", new { userName = "", password = "secret" });
        var body = await login.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(body.GetProperty("isSuccess").GetBoolean());
        Assert.Equal("User name and password are required.", body.GetProperty("message").GetString());
    }
}
