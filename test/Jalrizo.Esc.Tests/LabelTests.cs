/*
 * Exercises the event-item-subscribe endpoints over HTTP, as an admin and as an operator. Each
 * test builds names from a fresh GUID fragment so that its rows can be picked out of shared data.
 * Subscriptions are checked for ownership, both in edits and in listing. They also drive the
 * WatchLabel filter on the event list. Labels attached to events are read back through the
 * event-label list.
 */
using Xunit;
using static Jalrizo.Esc.Tests.EscFactory;

namespace Jalrizo.Esc.Tests;

[Collection("esc")]
public class LabelTests(EscFactory factory)
{
    readonly HttpClient admin = factory.As(Admin);
    const string Url = "api/app/event-item-subscribe";

    [Fact]
    public async Task Subscribed_labels_are_created_edited_listed_for_their_user_and_deleted()
    {
        // The full 32-character GUID makes the label name unique across runs, so the Contains and
        // DoesNotContain checks below only ever match this test's subscription.
        var tag = Guid.NewGuid().ToString("N");
        var id = (await admin.CallAsync(HttpMethod.Post, $"{Url}?labelName=旧{tag}")).Guid("id");

        // The response field is read as "lableName", exactly as the server returns it; the rename
        // is confirmed by the 新 prefix replacing 旧.
        Assert.Equal("新" + tag, (await admin.CallAsync(HttpMethod.Put, $"{Url}/{id}?labelName=新{tag}")).Str("lableName"));
        // The operator did not create this subscription, so both its edit and its delete must come
        // back 403 while the row stays intact.
        await factory.As(Operator).CallAsync(HttpMethod.Put, $"{Url}/{id}?labelName=他人{tag}", expect: 403);
        await factory.As(Operator).CallAsync(HttpMethod.Delete, $"{Url}/{id}", expect: 403);
        // MaxResultCount=1000 asks for a page large enough that the new label is not cut off by
        // paging.
        async Task<string[]> Mine(HttpClient user) => (await user.CallAsync(HttpMethod.Get, $"{Url}/list?MaxResultCount=1000")).Items().Select(x => x.Str("lableName")).ToArray();
        Assert.Contains("新" + tag, await Mine(admin));
        Assert.DoesNotContain("新" + tag, await Mine(factory.As(Operator)));

        await admin.CallAsync(HttpMethod.Delete, $"{Url}/{id}");
        Assert.DoesNotContain("新" + tag, await Mine(admin));
    }

    [Fact]
    public async Task WatchLabel_lists_only_events_carrying_a_subscribed_label()
    {
        // Eight hex characters are enough to be unique here, and they also serve as the title
        // Filter that narrows the list to the two events made below.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var source = await factory.CreateSourceAsync();
        await factory.CreateEventAsync(source, tag + "-watched", labels: ["关注" + tag]);
        await factory.CreateEventAsync(source, tag + "-other", labels: ["其它" + tag]);
        var sub = await admin.CallAsync(HttpMethod.Post, $"{Url}?labelName=关注{tag}");
        // The subscription is deleted in finally, so a failed assertion does not leave a watched
        // label that could change what other tests list.
        try
        {
            var list = await admin.CallAsync(HttpMethod.Get, $"api/app/event-item/list?WatchLabel=true&Filter={tag}");
            // Both events match Filter by title, so only the label subscription can explain why
            // "-other" is missing.
            Assert.Equal([tag + "-watched"], list.Items().Select(x => x.Str("title")));
        }
        finally
        {
            await admin.CallAsync(HttpMethod.Delete, $"{Url}/{sub.Guid("id")}");
        }
    }

    [Fact]
    public async Task Labels_are_listed_by_filter_and_an_empty_filter_lists_all()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        await factory.CreateEventAsync(await factory.CreateSourceAsync(), tag, labels: ["甲" + tag, "乙" + tag]);

        // The results are sorted before comparing, so the assertion does not depend on the order
        // the server lists labels in.
        Assert.Equal(["乙" + tag, "甲" + tag], (await admin.CallAsync(HttpMethod.Get, "api/app/event-label/list?Filter=" + tag)).Items().Select(x => x.Str("text")).Order());
        // With no Filter the list still has to include a label from this test.
        Assert.Contains((await admin.CallAsync(HttpMethod.Get, "api/app/event-label/list")).Items(), x => x.Str("text") == "甲" + tag);
    }
}
