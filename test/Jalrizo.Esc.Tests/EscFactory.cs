/*
 * Runs the host program in-process and gives tests helpers to call its HTTP API as a chosen user.
 * The static constructor points configuration at a new SQLite file before any host is built. The
 * "esc" collection makes the test classes share one factory, and so one host and one database.
 * CallAsync checks the status code and parses the reply, which the Guid, Str, Int and Items
 * extensions then read.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Jalrizo.Esc.Tests;

/// <summary>The host program as users start it, on its own SQLite file, with the users of host/appsettings.json.</summary>
public class EscFactory : WebApplicationFactory<Program>
{
    public static readonly Guid Admin = Guid.Parse("20000000-0000-0000-0000-000000000001");
    public static readonly Guid Operator = Guid.Parse("20000000-0000-0000-0000-000000000002");
    public static readonly Guid ParentUnit = Guid.Parse("10000000-0000-0000-0000-000000000001");
    public static readonly Guid ChildUnit = Guid.Parse("10000000-0000-0000-0000-000000000002");
    public static readonly Guid Pump = Guid.Parse("30000000-0000-0000-0000-000000000001");

    /// <summary>
    /// Double underscores in environment variable names map to ':' in ASP.NET Core configuration,
    /// so these set Abp:Telemetry:IsEnabled and ConnectionStrings:Default; a new Guid in the file
    /// name gives each test run its own empty database.
    /// </summary>
    static EscFactory()
    {
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        var db = Path.Combine(Path.GetTempPath(), $"esc-tests-{Guid.NewGuid():N}.db");
        Environment.SetEnvironmentVariable("ConnectionStrings__Default", $"Data Source={db}");
    }

    /// <summary>
    /// A null user gives an anonymous client; otherwise the bearer token is the user's id as text,
    /// for Admin 20000000-0000-0000-0000-000000000001.
    /// </summary>
    public HttpClient As(Guid? user)
    {
        var client = CreateClient();
        if (user != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", user.ToString());
        }

        return client;
    }

    /// <summary>
    /// The service comes from a new scope that is disposed once the action's task completes, so
    /// tests can use scoped services such as repositories.
    /// </summary>
    public async Task<T> WithServiceAsync<TService, T>(Func<TService, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public async Task<Guid> CreateSourceAsync(string display = null)
    {
        // A random display name keeps each source distinct; sources are always created as Admin
        // under ParentUnit.
        var source = await As(Admin).CallAsync(HttpMethod.Post, "api/app/event-source",
            new { display = display ?? "src-" + Guid.NewGuid().ToString("N"), dispatchOrganizationUnitId = ParentUnit });
        return source.Guid("id");
    }

    public async Task<JsonElement> CreateEventAsync(Guid source, string title, int severity = 1, object extra = null, string[] labels = null)
    {
        // Events are posted without a user; labels default to an empty array and extra to null.
        return await As(null).CallAsync(HttpMethod.Post, "api/app/event-item", new
        {
            eventSourceId = source, title, description = "d-" + title, dispatchOrganizationUnitId = ParentUnit,
            severityLevel = severity, labels = labels ?? [], extraProperties = extra
        });
    }

    public Task<JsonElement> GetEventAsync(Guid id) => As(Admin).CallAsync(HttpMethod.Get, $"api/app/event-item/{id}");

    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about ten seconds), then asserts the condition once
    /// more so that one still false fails the test.
    /// </summary>
    public static async Task EventuallyAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100 && !await condition(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(await condition(), "condition not met in time");
    }
}

public static class HttpTestExtensions
{
    /// <summary>
    /// expect is the status code the test wants, 200 by default; an empty body, as with a 204
    /// reply, returns a default JsonElement whose ValueKind is Undefined.
    /// </summary>
    public static async Task<JsonElement> CallAsync(this HttpClient client, HttpMethod method, string url, object body = null, int expect = 200)
    {
        var response = await client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True((int)response.StatusCode == expect, $"{method} {url}: {(int)response.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public static Guid Guid(this JsonElement e, string name) => e.GetProperty(name).GetGuid();
    public static string Str(this JsonElement e, string name) => e.GetProperty(name).ToString();
    public static int Int(this JsonElement e, string name) => e.GetProperty(name).GetInt32();
    public static JsonElement[] Items(this JsonElement e) => e.GetProperty("items").EnumerateArray().ToArray();
}

/// <summary>
/// Every class marked [Collection("esc")] gets this single EscFactory instance, and xUnit runs the
/// tests of one collection one after another, not in parallel.
/// </summary>
[CollectionDefinition("esc")]
public class EscCollection : ICollectionFixture<EscFactory>;
