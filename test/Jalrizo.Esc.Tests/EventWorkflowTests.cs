/*
 * Changes the shared settings to switch on closing audits and rules for new events, then checks
 * the results through the HTTP API, LocalHttpServer instances that are given their reply and keep
 * the requests they get, and the chat service. Each test that changes settings writes an empty
 * settings object back in a finally block, so the other tests of the collection don't run under
 * its values. Background work such as making discussion channels is waited for by polling with
 * EventuallyAsync.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Hd.WebChat;
using Jalrizo.Esc.Eventing;
using Jalrizo.Esc.WebChats;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.SettingManagement;
using Xunit;
using static Jalrizo.Esc.Tests.EscFactory;

namespace Jalrizo.Esc.Tests;

/// <summary>Closing with an audit, the workflow's results, orders and the rules that run on new events. They change the shared settings.</summary>
[Collection("esc")]
public class EventWorkflowTests(EscFactory factory)
{
    /// <summary>
    /// Sends a settings object with PUT as Admin; the tests pass an empty object to undo their
    /// changes.
    /// </summary>
    private Task UpdateSettingsAsync(object settings) => factory.As(Admin).CallAsync(HttpMethod.Put, "api/app/esc-settings", settings);

    private async Task<int> StatusAsync(JsonElement e) => (await factory.GetEventAsync(e.Guid("id"))).Int("status");

    private Task<JsonElement> CreateAsync(Guid source, int severity) => factory.CreateEventAsync(source, "规则" + Guid.NewGuid().ToString("N")[..6], severity);

    [Fact]
    public async Task Completing_ends_the_event_or_starts_an_audit_whose_results_are_recorded()
    {
        var source = await factory.CreateSourceAsync();
        var plain = await CreateAsync(source, 1);
        var audited = await CreateAsync(source, 4);
        var rejected = await CreateAsync(source, 4);
        var admin = factory.As(Admin);
        try
        {
            // With close conditions 3,4 and an audit workflow key, the test expects the severity 1
            // event to close at once and the severity 4 events to move to Discussion with an audit
            // instance id.
            await UpdateSettingsAsync(new { eventItemCloseConditions = "3,4", eventItemCloseAuditWorkflowKey = "esc-audit" });
            foreach (var e in new[] { plain, audited, rejected })
            {
                await admin.CallAsync(HttpMethod.Post, "api/app/event-item/complete", new { eventCode = e.Str("code"), description = "完成" });
            }
        }
        finally
        {
            await UpdateSettingsAsync(new { });
        }

        Assert.Equal((int)EventStatus.Closed, await StatusAsync(plain));
        var discussed = await factory.GetEventAsync(audited.Guid("id"));
        Assert.Equal((int)EventStatus.Discussion, discussed.Int("status"));
        var instance = discussed.Str("currentAuditInstanceId");
        Assert.NotEmpty(instance);

        // complete-task with the audit business type stores one audit record with the user's name
        // and remark; the same task with businessType other adds none, as Single shows.
        var task = new { businessType = "flowable.esc.audit", businessId = audited.Str("id"), userId = Admin, outcome = 1, remark = "同意" };
        await admin.CallAsync(HttpMethod.Post, "api/app/flowable-engine/complete-task", task);
        await admin.CallAsync(HttpMethod.Post, "api/app/flowable-engine/complete-task", task with { businessType = "other" });
        var records = await admin.CallAsync(HttpMethod.Get, $"api/app/event-item/audit-record-list?EventItemId={audited.Guid("id")}&CurrentAuditInstanceId={instance}");
        var record = records.Items().Single();
        Assert.Equal("管理员", record.Str("userName"));
        Assert.Equal("同意", record.Str("remark"));

        // end-process with result 1 closes the audited event and result 2 returns the rejected
        // one; the closing also leaves a SystemInfo record whose AuditCompleted extra property is
        // True.
        var end = new { businessType = "flowable.esc.audit", businessId = audited.Str("id"), userId = Admin, result = 1 };
        await admin.CallAsync(HttpMethod.Post, "api/app/flowable-engine/end-process", end);
        await admin.CallAsync(HttpMethod.Post, "api/app/flowable-engine/end-process", end with { businessId = rejected.Str("id"), result = 2 });
        Assert.Equal((int)EventStatus.Closed, await StatusAsync(audited));
        Assert.Equal((int)EventStatus.Returned, await StatusAsync(rejected));
        var notes = await admin.CallAsync(HttpMethod.Get, $"api/app/event-item/handle-record?EventCode={audited.Str("code")}&MessageType={(int)EventRecordMessageType.SystemInfo}");
        Assert.Equal("True", notes.Items().Single().GetProperty("extraProperties").Str("AuditCompleted"));
    }

    [Fact]
    public async Task Orders_are_created_and_updated_from_the_order_system()
    {
        var e = await CreateAsync(await factory.CreateSourceAsync(), 1);
        var admin = factory.As(Admin);
        // Attaches order WO-1 to the event before the order system is asked about it.
        await admin.CallAsync(HttpMethod.Post, "api/app/event-item/order", new { eventCode = e.Str("code"), orderCode = "WO-1", orderTitle = "维修" });
        // The order system replies with this fixed list, whose status 完成 the update must copy into
        // the event's order.
        using var orderSystem = new LocalHttpServer("""[{"orderCode":"WO-1","orderTitle":"维修","orderStatu":"完成"}]""");
        await factory.WithServiceAsync<ISettingManager, bool>(async s =>
        {
            // The callback address is written through the setting manager in its own scope and
            // cleared to null again in the finally block.
            await s.SetForCurrentTenantAsync("Esc.OrderCallbackUrl", orderSystem.Url + "orders");
            return true;
        });
        try
        {
            var updated = await admin.CallAsync(HttpMethod.Put, "api/app/event-item/order?code=" + e.Str("code"));
            Assert.Equal("完成", updated[0].Str("orderStatu"));
        }
        finally
        {
            await factory.WithServiceAsync<ISettingManager, bool>(async s =>
            {
                await s.SetForCurrentTenantAsync("Esc.OrderCallbackUrl", null);
                return true;
            });
        }

        // Exactly one request was made, to the callback path with the event id as the eventId
        // query value.
        Assert.Equal("/orders?eventId=" + e.Str("id"), orderSystem.Requests.Single().Url);
        var order = (await factory.GetEventAsync(e.Guid("id"))).GetProperty("orders")[0];
        Assert.Equal("完成", order.Str("status"));
        // Ordering for an unknown event code gives 404.
        await admin.CallAsync(HttpMethod.Post, "api/app/event-item/order", new { eventCode = "none", orderCode = "WO-2" }, 404);
    }

    [Fact]
    public async Task New_event_rules_ignore_push_and_link_units_and_the_discussion_channel_follows()
    {
        var source = await factory.CreateSourceAsync();
        // The push target answers {} to every request and keeps each one for the checks below.
        using var target = new LocalHttpServer("{}");
        var push = await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-push-item",
            new { name = "推送" + Guid.NewGuid().ToString("N")[..6], domain = target.Url, api = "/events", apiKey = "k-1" });
        // Declared before try so the asserts after the finally block can read them.
        JsonElement same1, same2, unleveled, pushed, visible;
        try
        {
            // From these rules the test expects the second same-title event ignored, the severity
            // 5 event ignored, the severity 3 event pushed and set to Processing, and the severity
            // 2 event listed under ChildUnit.
            await UpdateSettingsAsync(new
            {
                ignoreSameTitleWithMinutes = 10, autoIgnoreNoSeverityOrNormalSeverity = "True",
                severityAutoPushEventItems = $"3:{push.Str("id")}", autoPushAfterPushStateChange = "1",
                severityOrganizationUnitVisible = $"1,2:{ChildUnit}"
            });
            var title = "同题" + Guid.NewGuid().ToString("N")[..6];
            same1 = await factory.As(null).CallAsync(HttpMethod.Post, "api/app/event-item",
                new { eventSourceId = source, title, description = "1", dispatchOrganizationUnitId = ParentUnit, severityLevel = 4 });
            await WaitForChannelAsync(await CreateAsync(source, 4));
            same2 = await factory.As(null).CallAsync(HttpMethod.Post, "api/app/event-item",
                new { eventSourceId = source, title, description = "2", dispatchOrganizationUnitId = ParentUnit, severityLevel = 4 });
            unleveled = await CreateAsync(source, 5);
            pushed = await CreateAsync(source, 3);
            visible = await CreateAsync(source, 2);
            // The finally block resets the settings only after this last event has its discussion
            // channel.
            await WaitForChannelAsync(await CreateAsync(source, 4));
        }
        finally
        {
            await UpdateSettingsAsync(new { });
        }

        Assert.Equal((int)EventStatus.Untreated, await StatusAsync(same1));
        Assert.Equal((int)EventStatus.Ignore, await StatusAsync(same2));
        Assert.Equal((int)EventStatus.Ignore, await StatusAsync(unleveled));
        Assert.Equal((int)EventStatus.Processing, await StatusAsync(pushed));
        var request = target.Requests.Single();
        // The push goes out as POST to the item's api path with its apiKey, and its body carries
        // the pushed event's code; one push record then links the event to the push item.
        Assert.Equal(("POST", "/events", "k-1"), (request.Method, request.Url, request.ApiKey));
        Assert.Equal(pushed.Str("code"), JsonDocument.Parse(request.Body).RootElement.Str("code"));
        var records = await factory.As(Admin).CallAsync(HttpMethod.Get, "api/app/event-push-record/list?EventCode=" + pushed.Str("code"));
        Assert.Equal(push.Guid("id"), records.Items().Single().Guid("pushItemId"));
        var childList = await factory.As(Admin).CallAsync(HttpMethod.Get, $"api/app/event-item/list?Filter={visible.Str("code")}&OrganizationUnitIds={ChildUnit}");
        Assert.Equal(1, childList.Int("totalCount"));

        var channel = await WaitForChannelAsync(visible);
        // Operator is added to the visible event's channel later, so this check polls; Admin is
        // checked after it.
        await EventuallyAsync(() => Task.FromResult(Members(channel).Contains(Operator)));
        Assert.Contains(Admin, Members(channel));
        // A channel the chat server no longer knows fails the job rather than passing for done.
        var lost = new EventItemWebChatChannelBackgroundArgs { EventItemId = visible.Guid("id"), OrganizationUnits = [ChildUnit], ChannelId = Guid.NewGuid().ToString() };
        // The job is resolved from a new scope and run directly rather than queued, so its
        // exception reaches the test.
        await Assert.ThrowsAsync<EntityNotFoundException>(() => factory.WithServiceAsync<EventItemWebChatChannelManager, bool>(async job => { await job.ExecuteAsync(lost); return true; }));
    }

    /// <summary>
    /// Polls the event until discussChannelId is non-empty; the lambda assigns channel as it
    /// checks, so the value parsed is the last one read.
    /// </summary>
    private async Task<Guid> WaitForChannelAsync(JsonElement e)
    {
        string channel = null;
        await EventuallyAsync(async () => !string.IsNullOrEmpty(channel = (await factory.GetEventAsync(e.Guid("id"))).Str("discussChannelId")));
        return Guid.Parse(channel);
    }

    /// <summary>
    /// Reads the channel's members from the private _channels field of ChatChannelAppService by
    /// reflection; each value is a tuple whose item 1 is the member set.
    /// </summary>
    private HashSet<Guid> Members(Guid channel)
    {
        var chat = factory.Services.GetRequiredService<ChatChannelAppService>();
        var channels = (IDictionary)typeof(ChatChannelAppService).GetField("_channels", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(chat)!;
        var members = (HashSet<Guid>)((ITuple)channels[channel]!)[1]!;
        // The set is copied under a lock on itself and the copy returned, so callers read a
        // snapshot.
        lock (members)
        {
            return [.. members];
        }
    }
}
