/*
 * Drives the push-target and push-record endpoints as an admin. Targets are created through a
 * shared helper with a unique name. Tests then check reading, filtering, editing, lookup by name,
 * uniqueness and deletion. Push records are made against an event created by the factory, and
 * tests confirm paging totals and the error for an unknown event code.
 */
using Xunit;
using static Jalrizo.Esc.Tests.EscFactory;

namespace Jalrizo.Esc.Tests;

[Collection("esc")]
public class PushTests(EscFactory factory)
{
    readonly HttpClient admin = factory.As(Admin);
    const string Url = "api/app/event-push-item", Records = "api/app/event-push-record";
    /// <summary>
    /// A GUID suffix keeps names unique, so Filter and by-name lookups match only this test's
    /// target.
    /// </summary>
    static string NewName() => "推送" + Guid.NewGuid().ToString("N");

    async Task<Guid> CreateTargetAsync(string name) =>
        (await admin.CallAsync(HttpMethod.Post, Url, new { name, domain = "http://127.0.0.1:9", api = "/push" })).Guid("id");

    [Fact]
    public async Task Push_targets_are_created_read_listed_edited_found_by_name_and_deleted()
    {
        var name = NewName();
        var id = await CreateTargetAsync(name);

        Assert.Equal(name, (await admin.CallAsync(HttpMethod.Get, $"{Url}/{id}")).Str("name"));
        Assert.Equal([id], (await admin.CallAsync(HttpMethod.Get, $"{Url}/list?Filter={name}")).Items().Select(x => x.Guid("id")));
        // With no user, the same list call must be refused with 401.
        await factory.As(null).CallAsync(HttpMethod.Get, $"{Url}/list?Filter={name}", expect: 401);
        var edited = await admin.CallAsync(HttpMethod.Put, $"{Url}/{id}", new { name = name + "改", domain = "http://d", api = "/a", enabled = false });
        Assert.False(edited.GetProperty("enabled").GetBoolean());
        // The by-name lookup finds the target under its edited name, while the old name yields 204
        // with no body.
        Assert.Equal(id, (await admin.CallAsync(HttpMethod.Get, $"{Url}/by-name?name={name}改")).Guid("id"));
        await admin.CallAsync(HttpMethod.Get, $"{Url}/by-name?name={name}", expect: 204);

        await admin.CallAsync(HttpMethod.Delete, $"{Url}/{id}");
        await admin.CallAsync(HttpMethod.Get, $"{Url}/{id}", expect: 404);
    }

    [Fact]
    public async Task A_push_target_needs_a_unique_name_and_its_fields()
    {
        var name = NewName();
        await CreateTargetAsync(name);

        // A second create under an existing name is refused with 403, and the error code names the
        // duplicate.
        var error = await admin.CallAsync(HttpMethod.Post, Url, new { name, domain = "http://o", api = "/b" }, 403);
        Assert.Equal("Esc.EventPushItemExist", error.GetProperty("error").Str("code"));
        // A create that leaves out domain is expected to fail with status 500.
        await admin.CallAsync(HttpMethod.Post, Url, new { name = name + "2", api = "/b" }, 500);
    }

    [Fact]
    public async Task Push_records_are_made_for_known_event_codes_listed_by_code_and_keep_their_target()
    {
        var target = await CreateTargetAsync(NewName());
        var code = (await factory.CreateEventAsync(await factory.CreateSourceAsync(), NewName())).Str("code");
        var input = new { eventCode = code, pushItemId = target };

        // The record's duty unit is expected to come back as ParentUnit, the unit the factory sets
        // up.
        Assert.Equal(ParentUnit, (await admin.CallAsync(HttpMethod.Post, Records, input)).Guid("dutyOrganizationUnitId"));
        await admin.CallAsync(HttpMethod.Post, Records, input);
        // MaxResultCount=1 together with two posts shows that totalCount counts every record with
        // the code, not just the returned page: 2 total, 1 item.
        var page = await admin.CallAsync(HttpMethod.Get, $"{Records}/list?EventCode={code}&MaxResultCount=1");
        Assert.Equal(2, page.Int("totalCount"));
        Assert.Single(page.Items(), x => x.Str("eventCode") == code);
        // An event code that matches no event is refused with 403 and the code Esc.EventNotExist.
        var error = await admin.CallAsync(HttpMethod.Post, Records, new { eventCode = "无此编码", pushItemId = target }, 403);
        Assert.Equal("Esc.EventNotExist", error.GetProperty("error").Str("code"));

        await admin.CallAsync(HttpMethod.Delete, $"{Url}/{target}");
        await admin.CallAsync(HttpMethod.Get, $"{Url}/{target}");
    }
}
