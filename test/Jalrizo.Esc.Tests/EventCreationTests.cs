/*
 * Creates events through the HTTP API and checks what creation derives from the input: the code,
 * labels, device name, attachments and inspection results. It also covers a repeated post, an
 * unknown source, one event per inspection item and the fast-create endpoint.
 */
using System.Text.Json;
using Jalrizo.Esc.Eventing;
using Volo.Abp.Domain.Repositories;
using Xunit;
using static Jalrizo.Esc.Tests.EscFactory;

namespace Jalrizo.Esc.Tests;

[Collection("esc")]
public class EventCreationTests(EscFactory factory)
{
    [Fact]
    public async Task Create_assigns_code_labels_attachments_and_device_then_drops_a_repeat()
    {
        var source = await factory.CreateSourceAsync();
        // The DeviceId extra property is an object with name and value, the id of Pump as text.
        var input = new
        {
            eventSourceId = source, title = "泵压力高", description = "d1", dispatchOrganizationUnitId = ParentUnit, severityLevel = 2,
            labels = new[] { "压力" }, fileTokens = new[] { "file-1" },
            extraProperties = new { DeviceId = new { name = "DeviceId", value = Pump.ToString() } }
        };

        var created = await factory.As(null).CallAsync(HttpMethod.Post, "api/app/event-item", input);

        // From the device the event gets the name 1号泵 and the label 设备异常 beside the given 压力, and
        // its code starts with BX.
        Assert.StartsWith("BX", created.Str("code"));
        Assert.Equal("1号泵", created.Str("deviceName"));
        Assert.Equal(["压力", "设备异常"], created.GetProperty("labels").EnumerateArray().Select(x => x.GetString()).Order());
        Assert.Equal("file-1", created.GetProperty("fileTokens")[0].GetString());
        // Posting the same input again is answered 204 with no body, so CallAsync returns a
        // default element whose ValueKind is Undefined.
        Assert.Equal(JsonValueKind.Undefined, (await factory.As(null).CallAsync(HttpMethod.Post, "api/app/event-item", input, 204)).ValueKind);

        // An event without a device gets the label 其他.
        var plain = await factory.CreateEventAsync(source, "无设备事件");
        Assert.Contains("其他", plain.GetProperty("labels").EnumerateArray().Select(x => x.GetString()));
    }

    [Fact]
    public async Task Create_from_an_unknown_source_is_refused()
    {
        // An unknown source id gives 403 with the code Esc.EventSourceNotExist in the error
        // object.
        var error = await factory.As(null).CallAsync(HttpMethod.Post, "api/app/event-item",
            new { eventSourceId = Guid.NewGuid(), title = "x", dispatchOrganizationUnitId = ParentUnit }, 403);

        Assert.Equal("Esc.EventSourceNotExist", error.GetProperty("error").Str("code"));
    }

    [Fact]
    public async Task Device_inspection_creates_one_event_per_item_and_a_result()
    {
        var source = await factory.CreateSourceAsync();
        // Two inspect items create two events; the reply is the last one, titled with its item
        // name in 【】 after the given title, giving 巡检【振动】.
        var last = await factory.As(null).CallAsync(HttpMethod.Post, "api/app/event-item", new
        {
            eventSourceId = source, title = "巡检", description = "inspection", dispatchOrganizationUnitId = ParentUnit,
            deviceResult = new { deviceId = Pump, deviceName = "1号泵", maxImportanceLevel = 3 },
            deviceInspectItemResults = new[]
            {
                new { deviceId = Pump, deviceName = "1号泵", inspectItemId = Guid.NewGuid(), inspectItemName = "温度", result = "90", importanceLevel = 3 },
                new { deviceId = Pump, deviceName = "1号泵", inspectItemId = Guid.NewGuid(), inspectItemName = "振动", result = "7", importanceLevel = 2 }
            }
        });

        Assert.Equal("巡检【振动】", last.Str("title"));
        var list = await factory.As(Admin).CallAsync(HttpMethod.Get, "api/app/event-item/events-by-device?Filter=巡检【&DeviceId=" + Pump);
        Assert.Equal(2, list.Items().Length);
        // The count covers every DeviceInspectResultEventItem for Pump in the shared database, so
        // two holds only while no other test creates them.
        var results = await factory.WithServiceAsync<IRepository<DeviceInspectResultEventItem, Guid>, List<DeviceInspectResultEventItem>>(
            r => r.GetListAsync(x => x.DeviceId == Pump));
        Assert.Equal(2, results.Count);
    }

    [Fact]
    public async Task Fast_create_uses_the_seeded_fast_create_source()
    {
        var created = await factory.As(Admin).CallAsync(HttpMethod.Post, "api/app/event-item/fast",
            new { title = "快速事件", description = "fast", dispatchOrganizationUnitId = ParentUnit });

        var sources = await factory.As(Admin).CallAsync(HttpMethod.Get, "api/app/event-source/list");
        // Single requires exactly one source named 快速创建 in the list.
        var fast = sources.EnumerateArray().Single(x => x.Str("display") == "快速创建");
        Assert.Equal(fast.Guid("id"), created.Guid("eventSourceId"));
        await factory.As(Operator).CallAsync(HttpMethod.Post, "api/app/event-item/fast", new { title = "x" }, 403);
    }
}
