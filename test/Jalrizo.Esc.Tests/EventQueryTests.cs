/*
 * Reads events back through the HTTP API: by id, code and identifier, through filtered lists and
 * counts, through the searching and device-list endpoints, and through the handler check. Each
 * test makes its own source, and the list tests put an eight-character random tag into titles and
 * filter on it, so events of other tests in the shared database don't show up.
 */
using Jalrizo.Esc.Eventing;
using Xunit;
using static Jalrizo.Esc.Tests.EscFactory;

namespace Jalrizo.Esc.Tests;

[Collection("esc")]
public class EventQueryTests(EscFactory factory)
{
    [Fact]
    public async Task An_event_is_read_by_id_code_and_identifier()
    {
        var source = await factory.CreateSourceAsync();
        var identifier = Guid.NewGuid().ToString("N");
        // eventIdentifer is spelled as the API expects it; existed reports true for this
        // identifier and false for one never used.
        var created = await factory.As(null).CallAsync(HttpMethod.Post, "api/app/event-item",
            new { eventSourceId = source, title = "读取", dispatchOrganizationUnitId = ParentUnit, eventIdentifer = identifier });
        var admin = factory.As(Admin);

        // The duty unit is read back as a unit name, 总部 for this event dispatched to ParentUnit.
        Assert.Equal("总部", (await factory.GetEventAsync(created.Guid("id"))).Str("dutyOrganizationUnit"));
        Assert.Equal(created.Guid("id"), (await admin.CallAsync(HttpMethod.Get, "api/app/event-item/by-code?eventCode=" + created.Str("code"))).Guid("id"));
        Assert.Equal(created.Guid("id"), (await admin.CallAsync(HttpMethod.Get, "api/app/event-item/by-identifer?eventIdentifer=" + identifier)).Guid("id"));
        Assert.True((await admin.CallAsync(HttpMethod.Get, "api/app/event-item/existed?eventIdentifer=" + identifier)).GetBoolean());
        Assert.False((await admin.CallAsync(HttpMethod.Get, "api/app/event-item/existed?eventIdentifer=none")).GetBoolean());
        // Reading without a user gives 401.
        await factory.As(null).CallAsync(HttpMethod.Get, $"api/app/event-item/{created.Guid("id")}", expect: 401);
    }

    [Fact]
    public async Task Lists_and_counts_filter_by_tab_unit_level_and_label_and_GetAll_needs_the_lookup_permission()
    {
        var source = await factory.CreateSourceAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        // a stays untreated with severity 1 and its own label; b has severity 2 and is ignored
        // next, so the filters below can tell them apart.
        var a = await factory.CreateEventAsync(source, tag + "-a", severity: 1, labels: ["甲" + tag]);
        var b = await factory.CreateEventAsync(source, tag + "-b", severity: 2);
        var admin = factory.As(Admin);
        await admin.CallAsync(HttpMethod.Post, "api/app/event-item/ignore", new { items = new[] { b.Guid("id") } });

        async Task<string[]> Titles(string query) =>
            (await admin.CallAsync(HttpMethod.Get, $"api/app/event-item/list?Filter={tag}&{query}")).Items().Select(x => x.Str("title")).Order().ToArray();

        // Both events are under ParentUnit and none under ChildUnit; IncludeChildOrgs with
        // MaxResultCount=5 still returns both.
        Assert.Equal([tag + "-a", tag + "-b"], await Titles("OrganizationUnitIds=" + ParentUnit));
        Assert.Empty(await Titles("OrganizationUnitIds=" + ChildUnit));
        Assert.Equal([tag + "-a", tag + "-b"], await Titles("OrganizationUnitIds=" + ParentUnit + "&IncludeChildOrgs=true&MaxResultCount=5"));
        // TabIndex 2 returns only the untreated a and TabIndex 4 only the ignored b.
        Assert.Equal([tag + "-a"], await Titles("TabIndex=2"));
        Assert.Equal([tag + "-b"], await Titles("TabIndex=4"));
        Assert.Equal([tag + "-b"], await Titles("Severities=2"));
        Assert.Equal([tag + "-a"], await Titles("Labels=甲" + tag));
        Assert.Equal(1, (await admin.CallAsync(HttpMethod.Get, $"api/app/event-item/list-count?Filter={tag}&Statuses={(int)EventStatus.Ignore}")).GetInt32());
        // GetAll=true is refused to Operator with 403, while Admin gets both events.
        await factory.As(Operator).CallAsync(HttpMethod.Get, $"api/app/event-item/list?Filter={tag}&GetAll=true", expect: 403);
        Assert.Equal(2, (await admin.CallAsync(HttpMethod.Get, $"api/app/event-item/list?Filter={tag}&GetAll=true")).Int("totalCount"));
        await factory.As(null).CallAsync(HttpMethod.Get, $"api/app/event-item/list?Filter={tag}", expect: 401);
    }

    [Fact]
    public async Task Search_finds_events_by_text_and_device()
    {
        var source = await factory.CreateSourceAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        await factory.CreateEventAsync(source, tag + "-plain");
        await factory.CreateEventAsync(source, tag + "-pump", extra: new { DeviceId = new { name = "DeviceId", value = Pump.ToString() } });

        // Filter alone finds both events by the tag; DeviceId narrows to the one whose DeviceId
        // extra property names Pump.
        var all = await factory.As(Admin).CallAsync(HttpMethod.Get, $"api/app/event-item-searching/list?Filter={tag}");
        var pump = await factory.As(Admin).CallAsync(HttpMethod.Get, $"api/app/event-item-searching/list?Filter={tag}&DeviceId={Pump}");

        Assert.Equal(2, all.Int("totalCount"));
        Assert.Equal(tag + "-pump", pump.Items().Single().Str("title"));
    }

    [Fact]
    public async Task Events_are_grouped_by_device()
    {
        var source = await factory.CreateSourceAsync();
        await factory.CreateEventAsync(source, "设备分组", extra: new { DeviceId = new { name = "DeviceId", value = Pump.ToString() } });

        // Filter matches the device name here; eventCount is only checked as at least 1 because
        // other tests also create events on Pump in the shared database.
        var devices = await factory.As(Admin).CallAsync(HttpMethod.Get, "api/app/event-item/device-list?Filter=1号泵");

        var pump = devices.Items().Single();
        Assert.Equal(Pump, pump.Guid("deviceId"));
        Assert.True(pump.Int("eventCount") >= 1);
    }

    [Fact]
    public async Task A_handler_is_the_duty_user_or_in_the_duty_unit_or_above_it()
    {
        var source = await factory.CreateSourceAsync();
        var created = await factory.CreateEventAsync(source, "处理人");
        var id = created.Guid("id");
        async Task<bool> IsHandler(Guid user) =>
            (await factory.As(Admin).CallAsync(HttpMethod.Get, $"api/app/event-item-checking/handler-of-event?userId={user}&eventId={id}")).GetBoolean();

        // Right after creation Admin is a handler and Operator is not; after the transfer to
        // ChildUnit both are, as the rule in the test's name says.
        Assert.True(await IsHandler(Admin));
        Assert.False(await IsHandler(Operator));
        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-transfer/transfer-internal", new { eventItemId = id, organizationUnitId = ChildUnit });
        Assert.True(await IsHandler(Operator));
        Assert.True(await IsHandler(Admin));
    }
}
