/*
 * Drives the actions on an existing event through the HTTP API and checks the event, its handle
 * records and stored transfers afterwards. Each test makes its own source and an event with a
 * random title suffix, since all tests share one database. Records are read back through
 * handle-record, filtered by event code and message type, so most checks count the records of one
 * type that an action left. The transfer test also builds a second host whose distributed event
 * bus only collects what is published.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Jalrizo.Esc.Eventing;
using Jalrizo.Esc.Eventing.ETOs;
using Jalrizo.Esc.Transfers;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Xunit;
using static Jalrizo.Esc.Tests.EscFactory;

namespace Jalrizo.Esc.Tests;

[Collection("esc")]
public class EventActionTests(EscFactory factory)
{
    private static int Status(JsonElement e) => e.Int("status");

    /// <summary>
    /// Sorts the strings so comparisons don't depend on the order the server returns them in.
    /// </summary>
    private static string[] Strings(JsonElement e, string name) => e.GetProperty(name).EnumerateArray().Select(x => x.GetString()).Order().ToArray();

    /// <summary>
    /// A fresh source per event and six hex characters of a new Guid added to the title keep events
    /// of different tests apart.
    /// </summary>
    private async Task<JsonElement> NewEventAsync(string title)
    {
        return await factory.CreateEventAsync(await factory.CreateSourceAsync(), title + Guid.NewGuid().ToString("N")[..6]);
    }

    /// <summary>
    /// The default -1 is passed as MessageType when a test counts records without naming a type.
    /// </summary>
    private async Task<JsonElement[]> RecordsAsync(JsonElement e, int messageType = -1)
    {
        return (await factory.As(Admin).CallAsync(HttpMethod.Get, $"api/app/event-item/handle-record?EventCode={e.Str("code")}&MessageType={messageType}")).Items();
    }

    [Fact]
    public async Task Edit_replaces_fields_and_labels_and_labels_can_be_added_and_removed()
    {
        var e = await NewEventAsync("编辑");
        var admin = factory.As(Admin);

        // The edit sets labels to 甲 and 乙, replaces the duty unit with ChildUnit and sets one file
        // token.
        var edited = await admin.CallAsync(HttpMethod.Put, $"api/app/event-item/{e.Guid("id")}",
            new { title = "已编辑", dutyOrganizationUnitId = ChildUnit, severityLevel = 3, labels = new[] { "甲", "乙" }, fileTokens = new[] { "f" } });
        Assert.Equal("已编辑", edited.Str("title"));
        // Action 0 adds 丙 and action 1 removes 甲, leaving 乙 and 丙; the expected pair is written in
        // the order Strings sorts them into.
        await admin.CallAsync(HttpMethod.Put, "api/app/event-item/event-labels", new { eventId = e.Guid("id"), action = 0, labels = new[] { "丙" } });
        await admin.CallAsync(HttpMethod.Put, "api/app/event-item/event-labels", new { eventId = e.Guid("id"), action = 1, labels = new[] { "甲" } });

        var read = await factory.GetEventAsync(e.Guid("id"));
        Assert.Equal(["丙", "乙"], Strings(read, "labels"));
        Assert.Equal(["f"], Strings(read, "fileTokens"));
        Assert.Equal(ChildUnit, read.Guid("dutyOrganizationUnitId"));
        // The edit leaves exactly one record of type Other, and Operator is refused the edit with
        // 403.
        Assert.Single(await RecordsAsync(e, (int)EventRecordMessageType.Other));
        await factory.As(Operator).CallAsync(HttpMethod.Put, $"api/app/event-item/{e.Guid("id")}", new { title = "x" }, 403);
    }

    [Fact]
    public async Task Only_untreated_events_are_ignored_and_only_by_a_permitted_user()
    {
        var e = await NewEventAsync("忽略");
        var body = new { items = new[] { e.Guid("id") } };

        // The Operator call comes first, while the event is still untreated, so its 403 is a
        // permission refusal; the second Admin call gets 403 because the event is already ignored.
        await factory.As(Operator).CallAsync(HttpMethod.Post, "api/app/event-item/ignore", body, 403);
        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-item/ignore", body);
        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-item/ignore", body, 403);

        Assert.Equal((int)EventStatus.Ignore, Status(await factory.GetEventAsync(e.Guid("id"))));
        Assert.Single(await RecordsAsync(e, (int)EventRecordMessageType.Ignore));
    }

    [Fact]
    public async Task Merged_events_become_children_of_the_topic_event()
    {
        var topic = await NewEventAsync("主题");
        var child = await NewEventAsync("子事件");

        // The topic's own id is in children too, yet the topic ends up with only the child event
        // under it; the topic text is stored as the topic's remark.
        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-item/merge-event",
            new { toEventItemId = topic.Guid("id"), children = new[] { child.Guid("id"), topic.Guid("id") }, topic = "合并主题" });

        var read = await factory.GetEventAsync(topic.Guid("id"));
        Assert.Equal("合并主题", read.Str("remark"));
        Assert.Equal(child.Guid("id"), read.GetProperty("children").EnumerateArray().Single().Guid("id"));
        Assert.Equal((int)EventStatus.Merged, Status(await factory.GetEventAsync(child.Guid("id"))));
        // Merging into an event that does not exist is refused with 403, not 404.
        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-item/merge-event", new { toEventItemId = Guid.NewGuid() }, 403);
    }

    [Fact]
    public async Task Handling_records_and_marks_processing_and_the_open_call_can_close()
    {
        var e = await NewEventAsync("处理");
        // handle-event moves the event to Processing; Operator is refused on this endpoint but may
        // still post through the esc-open endpoint below.
        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-item/handle-event", new { eventCode = e.Str("code"), remark = "已派人" });
        Assert.Equal((int)EventStatus.Processing, Status(await factory.GetEventAsync(e.Guid("id"))));
        await factory.As(Operator).CallAsync(HttpMethod.Post, "api/app/event-item/handle-event", new { eventCode = e.Str("code") }, 403);

        // remarkImages is a comma-separated list, so "a.png,b.png" gives a record with two files;
        // the with expressions below resend this anonymous-type body with one field changed.
        var open = new { eventId = e.Guid("id"), userId = Operator, userName = "operator", remark = "现场", remarkImages = "a.png,b.png", isCompleted = false };
        await factory.As(Operator).CallAsync(HttpMethod.Post, "api/app/esc-open/event-handle-record", open);
        await factory.As(Operator).CallAsync(HttpMethod.Post, "api/app/esc-open/event-handle-record", open with { remark = "无图", remarkImages = (string)null });
        // isCompleted true closes the event; after one handle-event call and three open calls the
        // test expects four records in all.
        await factory.As(Operator).CallAsync(HttpMethod.Post, "api/app/esc-open/event-handle-record", open with { isCompleted = true });
        var closed = await factory.GetEventAsync(e.Guid("id"));

        Assert.Equal((int)EventStatus.Closed, Status(closed));
        var records = await RecordsAsync(e);
        Assert.Equal(4, records.Length);
        Assert.Contains(records, r => r.Str("text") == "现场" && r.GetProperty("files").GetArrayLength() == 2);
        Assert.Contains(records, r => r.Str("text") == "无图" && r.GetProperty("files").GetArrayLength() == 0);
        // Without a user the open endpoint answers 401, not 403.
        await factory.As(null).CallAsync(HttpMethod.Post, "api/app/esc-open/event-handle-record", open, 401);
    }

    [Fact]
    public async Task Watching_unwatching_and_copying_to_users()
    {
        var e = await NewEventAsync("关注");
        var admin = factory.As(Admin);
        await admin.CallAsync(HttpMethod.Post, "api/app/event-item/watching-event?code=" + e.Str("code"));
        Assert.Equal([Admin.ToString()], Strings(await factory.GetEventAsync(e.Guid("id")), "watchingUsers"));
        var watched = $"api/app/event-item/list?Filter={e.Str("code")}&Watching=true";
        // The Watching=true list finds the event for Admin (1) but not for Operator (0), so the
        // filter follows the caller.
        Assert.Equal(1, (await admin.CallAsync(HttpMethod.Get, watched)).Int("totalCount"));
        Assert.Equal(0, (await factory.As(Operator).CallAsync(HttpMethod.Get, watched)).Int("totalCount"));

        await admin.CallAsync(HttpMethod.Post, "api/app/event-item/un-watching-event?code=" + e.Str("code"));
        // copy-to makes the event count for Operator under CopyToUserId; watching and unwatching
        // each leave a Watch record, two in all.
        await admin.CallAsync(HttpMethod.Post, "api/app/event-item/copy-to", new { eventCode = e.Str("code"), users = new[] { Operator } });

        Assert.Empty(Strings(await factory.GetEventAsync(e.Guid("id")), "watchingUsers"));
        Assert.Equal(1, (await admin.CallAsync(HttpMethod.Get, $"api/app/event-item/list-count?Filter={e.Str("code")}&CopyToUserId={Operator}")).GetInt32());
        Assert.Equal(2, (await RecordsAsync(e, (int)EventRecordMessageType.Watch)).Length);
        // Watching an unknown code gives 403.
        await admin.CallAsync(HttpMethod.Post, "api/app/event-item/watching-event?code=none", expect: 403);
    }

    [Fact]
    public async Task Browsing_is_recorded_once_per_user_and_records_can_be_created_by_code()
    {
        var e = await NewEventAsync("浏览");
        // Admin browses twice and Operator once, and the test expects two Review records, one per
        // user.
        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-item/browsed-event?eventCode=" + e.Str("code"));
        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-item/browsed-event?eventCode=" + e.Str("code"));
        await factory.As(Operator).CallAsync(HttpMethod.Post, "api/app/event-item/browsed-event?eventCode=" + e.Str("code"));
        // entityId in the body comes back as the EntityId extra property of the System record.
        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-record/event-record",
            new { eventCode = e.Str("code"), content = "系统记录", userId = Admin, messageType = (int)EventRecordMessageType.System, entityId = "x" });

        Assert.Equal(2, (await RecordsAsync(e, (int)EventRecordMessageType.Review)).Length);
        var record = (await RecordsAsync(e, (int)EventRecordMessageType.System)).Single();
        Assert.Equal("x", record.GetProperty("extraProperties").Str("EntityId"));
        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-record/event-record", new { eventCode = "none" }, 403);
    }

    [Fact]
    public async Task The_event_count_and_time_are_updated()
    {
        var e = await NewEventAsync("计数");

        // count sets eventSumCount and time sets occurTime; the time carries no offset and is read
        // back as the same DateTime.
        var updated = await factory.As(Admin).CallAsync(HttpMethod.Put, $"api/app/event-item/event-count?eventId={e.Guid("id")}&count=7&time=2026-01-02T03:04:05");

        Assert.Equal(7, updated.Int("eventSumCount"));
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), (await factory.GetEventAsync(e.Guid("id"))).GetProperty("occurTime").GetDateTime());
    }

    [Fact]
    public async Task Converting_to_a_todo_delays_the_event()
    {
        var e = await NewEventAsync("待办");

        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-item/convert-todo",
            new { eventItemId = e.Guid("id"), title = "稍后处理", organizationUnitId = ParentUnit, userId = Admin, deviceId = Pump });

        var read = await factory.GetEventAsync(e.Guid("id"));
        Assert.Equal((int)EventStatus.DelayProcess, Status(read));
        Assert.Equal(1, (await factory.As(Admin).CallAsync(HttpMethod.Get, $"api/app/event-item/list-count?Filter={e.Str("code")}&IsDeferred=true")).GetInt32());
    }

    [Fact]
    public async Task Transfer_moves_the_duty_unit_and_stores_the_transfer_and_a_record()
    {
        var e = await NewEventAsync("流转");

        // The transfer returns the event with ChildUnit as duty unit and Processing status, stores
        // an EventTransfer whose from-unit is ParentUnit, where the event was created, and adds
        // one Flow record.
        var dto = await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-transfer/transfer-internal",
            new { eventItemId = e.Guid("id"), organizationUnitId = ChildUnit, title = "已流转", labels = new[] { "流转" } });

        Assert.Equal(ChildUnit, dto.Guid("dutyOrganizationUnitId"));
        Assert.Equal((int)EventStatus.Processing, Status(dto));
        var transfers = await factory.WithServiceAsync<IEventTransferRepository, List<EventTransfer>>(r => r.GetListAsync(x => x.EventCode == e.Str("code")));
        Assert.Equal(ParentUnit, transfers.Single().FromOrganizationUnitId);
        Assert.Single(await RecordsAsync(e, (int)EventRecordMessageType.Flow));
        // Ignoring is refused once the event is Processing, and after complete a further transfer
        // is refused too.
        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-item/ignore", new { items = new[] { e.Guid("id") } }, 403);
        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-item/complete", new { eventCode = e.Str("code") });
        await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-transfer/transfer-internal",
            new { eventItemId = e.Guid("id"), organizationUnitId = ParentUnit }, 403);

        // Subscribers of the transfer's distributed event get the event's attachment tokens.
        var bus = new PublishedEvents();
        // WithWebHostBuilder builds a second host that reads the same process-wide connection
        // string, so it works on the same database file, with PublishedEvents in place of the
        // distributed event bus.
        using var host = factory.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<IDistributedEventBus>(bus)));
        var client = host.CreateClient();
        // As builds clients only for the first host, so this client sets Admin's bearer token
        // itself.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Admin.ToString());
        // The source is created through the first host, and the second host finds it through the
        // shared database.
        var attached = await client.CallAsync(HttpMethod.Post, "api/app/event-item", new
        {
            eventSourceId = await factory.CreateSourceAsync(), title = "附件流转", dispatchOrganizationUnitId = ParentUnit, severityLevel = 1, fileTokens = new[] { "tok" }
        });
        await client.CallAsync(HttpMethod.Post, "api/app/event-transfer/transfer-internal", new { eventItemId = attached.Guid("id"), organizationUnitId = ChildUnit });
        // Last with ChildUnit as duty unit picks the item published by the transfer, whose
        // FileTokens must still hold the token given at creation.
        Assert.Equal(["tok"], bus.Events.OfType<EventItemEto>().Last(x => x.DutyOrganizationUnitId == ChildUnit).FileTokens);
    }

    /// <summary>
    /// Keeps every published object in Events instead of delivering it, so the test can read what
    /// the host published.
    /// </summary>
    private sealed class PublishedEvents : IDistributedEventBus
    {
        public List<object> Events { get; } = [];

        public Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class
        {
            Events.Add(eventData);
            return Task.CompletedTask;
        }
    }
}
