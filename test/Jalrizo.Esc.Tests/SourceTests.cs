/*
 * Covers the event-source lifecycle, lookups by key and name, and the online state. Sources are
 * created, edited, disabled, listed and deleted as an admin. Anonymous clients mark sources online
 * with their key. The test then calls EventSourceOnlineStateWorker straight from the service
 * provider, rather than waiting for it to run on a schedule, and checks that the source turns
 * offline.
 */
using System.Text.Json;
using Jalrizo.Esc.Sources;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Jalrizo.Esc.Tests.EscFactory;

namespace Jalrizo.Esc.Tests;

[Collection("esc")]
public class SourceTests(EscFactory factory)
{
    readonly HttpClient admin = factory.As(Admin);
    const string Url = "api/app/event-source";

    Task<JsonElement> Get(Guid id) => admin.CallAsync(HttpMethod.Get, $"{Url}/{id}");
    /// <summary>
    /// Reads the online flag from a fresh GET each time, so the value reflects the server state
    /// after the preceding call.
    /// </summary>
    async Task<bool> Online(Guid id) => (await Get(id)).GetProperty("online").GetBoolean();

    [Fact]
    public async Task Sources_are_created_edited_disabled_listed_and_deleted()
    {
        var display = "来源" + Guid.NewGuid().ToString("N");
        var created = await admin.CallAsync(HttpMethod.Post, Url, new { display, dispatchOrganizationUnitId = ParentUnit });
        var id = created.Guid("id");
        // A new source gets a generated 32-character key and shows the display name of its
        // dispatch unit.
        Assert.Equal(("总部", 32), (created.Str("dispatchOrganizationUnitDisplay"), created.Str("key").Length));

        var edited = await admin.CallAsync(HttpMethod.Put, Url, new { id, display = display + "改", dispatchOrganizationUnitId = ChildUnit });
        Assert.Equal((display + "改", "运维部"), (edited.Str("display"), edited.Str("dispatchOrganizationUnitDisplay")));
        await admin.CallAsync(HttpMethod.Put, $"{Url}/enable", new { id, enabled = false });
        Assert.False((await Get(id)).GetProperty("enabled").GetBoolean());
        var list = (await admin.CallAsync(HttpMethod.Get, $"{Url}/list")).EnumerateArray().Select(x => x.Str("display"));
        // Both the edited source and the source named 快速创建 must appear in the list, so the
        // intersection has to hold exactly two names.
        Assert.Equal(2, list.Intersect([display + "改", "快速创建"]).Count());

        await admin.CallAsync(HttpMethod.Delete, $"{Url}/{id}");
        await admin.CallAsync(HttpMethod.Get, $"{Url}/{id}", expect: 204);
    }

    [Fact]
    public async Task A_source_comes_online_by_key_and_is_found_by_key_and_its_token_by_name()
    {
        var display = "来源" + Guid.NewGuid().ToString("N");
        var id = await factory.CreateSourceAsync(display);
        var key = (await Get(id)).Str("key");

        // An unknown key is posted without an expected failure, so the call must not return an
        // error status.
        await factory.As(null).CallAsync(HttpMethod.Post, $"{Url}/online?key=unknown");
        await factory.As(null).CallAsync(HttpMethod.Post, $"{Url}/online?key={key}");
        Assert.True(await Online(id));
        Assert.Equal(id, (await factory.As(null).CallAsync(HttpMethod.Get, $"api/app/event-source-lookup/with-key?key={key}")).Guid("id"));
        // token-by-name returns the key as a plain string, so it is read with GetStringAsync
        // rather than parsed as JSON.
        Assert.Equal(key, await admin.GetStringAsync($"api/app/event-source-lookup/token-by-name?name={display}"));
    }

    [Fact]
    public async Task The_online_state_worker_marks_online_sources_offline()
    {
        var id = await factory.CreateSourceAsync();
        await factory.As(null).CallAsync(HttpMethod.Post, $"{Url}/online?key={(await Get(id)).Str("key")}");
        Assert.True(await Online(id));

        // Running the worker once is enough to mark the source offline.
        await factory.Services.GetRequiredService<EventSourceOnlineStateWorker>().RunAsync();

        Assert.False(await Online(id));
    }
}
