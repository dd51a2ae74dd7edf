/*
 * Runs one event standard through create, edit, read, bulk import, listing and delete as an admin.
 * A GUID tag marks its descriptions so that the created and imported rows can be found in a shared
 * list.
 */
using Xunit;
using static Jalrizo.Esc.Tests.EscFactory;

namespace Jalrizo.Esc.Tests;

[Collection("esc")]
public class StandardTests(EscFactory factory)
{
    readonly HttpClient admin = factory.As(Admin);
    const string Url = "api/app/event-standard";

    [Fact]
    public async Task Standards_are_created_edited_read_listed_imported_and_deleted()
    {
        var tag = Guid.NewGuid().ToString("N");
        var id = (await admin.CallAsync(HttpMethod.Post, Url, new { description = "标准" + tag, timeLimit = 30 })).Guid("id");

        await admin.CallAsync(HttpMethod.Put, $"{Url}/{id}", new { description = "改" + tag, timeLimit = 60 });
        var read = await admin.CallAsync(HttpMethod.Get, $"{Url}/{id}");
        Assert.Equal(("改" + tag, 60), (read.Str("description"), read.Int("timeLimit")));
        // The import reports success through a succeeded flag, not through the HTTP status alone.
        Assert.True((await admin.CallAsync(HttpMethod.Post, $"{Url}/import", new { items = new[] { new { description = "导入" + tag, timeLimit = 5 } } }))
            .GetProperty("succeeded").GetBoolean());

        var all = await admin.CallAsync(HttpMethod.Get, $"{Url}/list?MaxResultCount=1000");
        var ids = all.Items().Select(x => x.Guid("id")).ToArray();
        Assert.Contains(id, ids);
        Assert.Contains(all.Items(), x => x.Str("description") == "导入" + tag && x.Int("timeLimit") == 5);
        // The page of 1000 must hold every standard, since totalCount has to equal the number of
        // items returned.
        Assert.Equal(ids.Length, all.Int("totalCount"));

        await admin.CallAsync(HttpMethod.Delete, $"{Url}/{id}");
        // After deletion the read answers 404.
        await admin.CallAsync(HttpMethod.Get, $"{Url}/{id}", expect: 404);
    }
}
