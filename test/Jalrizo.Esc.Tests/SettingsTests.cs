/*
 * Stores and reads back the module's settings groups through the esc-settings endpoints. These
 * cover the main settings, which only setting managers may change, and three named sub-groups.
 * They also cover the time-out entries, keyed by business type.
 */
using Xunit;
using static Jalrizo.Esc.Tests.EscFactory;

namespace Jalrizo.Esc.Tests;

[Collection("esc")]
public class SettingsTests(EscFactory factory)
{
    readonly HttpClient admin = factory.As(Admin);
    const string Url = "api/app/esc-settings", T = Url + "/event-time-out-setting";

    [Fact]
    public async Task Main_settings_are_stored_and_read_back_and_only_setting_managers_change_them()
    {
        // The reset sits in finally, so it runs even when an assertion fails.
        try
        {
            await admin.CallAsync(HttpMethod.Put, Url, new { sourceSeverityDisposalSuggestions = "建议", ignoreSameTitleWithMinutes = 7 });
            // The operator may not change settings, and a 403 here also means the value 7 written
            // above must survive.
            await factory.As(Operator).CallAsync(HttpMethod.Put, Url, new { ignoreSameTitleWithMinutes = 1 }, 403);
            var settings = await admin.CallAsync(HttpMethod.Get, Url);
            Assert.Equal(("建议", 7), (settings.Str("sourceSeverityDisposalSuggestions"), settings.Int("ignoreSameTitleWithMinutes")));
        }
        finally
        {
            await admin.CallAsync(HttpMethod.Put, Url, new { });
        }
    }

    [Fact]
    public async Task Standard_work_event_app_and_sop_work_settings_are_stored_and_read_back()
    {
        await admin.CallAsync(HttpMethod.Put, $"{Url}/standard-work-settings", new { severities = "1,2", template = "std", eventSource = "s1" });
        await admin.CallAsync(HttpMethod.Put, $"{Url}/event-app-settings", new { eventSource = "s2" });
        await admin.CallAsync(HttpMethod.Put, $"{Url}/sop-work-settings", new { template = "sop", eventSource = "s3" });

        // Joins property values in the order the JSON object lists them, so "1,2,std,s1" relies on
        // the server returning severities, template and eventSource in that order.
        async Task<string> Get(string part) => string.Join(",", (await admin.CallAsync(HttpMethod.Get, $"{Url}/{part}")).EnumerateObject().Select(p => p.Value));
        Assert.Equal("1,2,std,s1", await Get("standard-work-settings"));
        Assert.Equal("s2", await Get("event-app-settings"));
        Assert.Equal("sop,s3", await Get("sop-work-settings"));
    }

    [Fact]
    public async Task Time_out_settings_keep_one_entry_per_type_and_are_replaced_or_deleted()
    {
        async Task<string[]> All() => (await admin.CallAsync(HttpMethod.Get, $"{T}s")).EnumerateArray().Select(x => x.Str("businessType") + x.Int("timeOutMinutes")).ToArray();

        // The bulk put sets the whole list, leaving exactly A1 and B2.
        await admin.CallAsync(HttpMethod.Put, $"{T}s", new[] { new { businessType = "A", timeOutMinutes = 1 }, new { businessType = "B", timeOutMinutes = 2 } });
        Assert.Equal(["A1", "B2"], await All());
        // Putting a single entry for an existing type replaces it rather than adding a second A
        // row, and the test then expects the replaced entry to list after B.
        await admin.CallAsync(HttpMethod.Put, T, new { businessType = "A", timeOutMinutes = 5 });
        Assert.Equal(5, (await admin.CallAsync(HttpMethod.Get, $"{T}?businessType=A")).Int("timeOutMinutes"));
        Assert.Equal(["B2", "A5"], await All());

        await admin.CallAsync(HttpMethod.Delete, $"{T}?businessType=A");
        // Once deleted, the lookup for type A answers 204 with no content.
        await admin.CallAsync(HttpMethod.Get, $"{T}?businessType=A", expect: 204);
        Assert.Equal(["B2"], await All());
    }
}
