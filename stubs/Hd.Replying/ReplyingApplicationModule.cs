// Stand-in for Hd.Replying: the module and the mapping of its table into the host module's database.
using Hd.Replying.Replies;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Hd.Replying;

public class ReplyingApplicationModule : AbpModule;

public static class ReplyingModelBuilderExtensions
{
    public static void ConfigureReplying(this ModelBuilder builder) => builder.Entity<Reply>(b =>
    {
        b.ToTable("HdReplies");
        b.HasIndex(x => x.PostId);
    });
}
