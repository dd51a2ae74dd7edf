/*
 * Defines the EF Core model for the event module and registers the context with SQLite. Event
 * items own their label, attachment, watch, order, copy-to-user, organization-unit and merge rows
 * through EventItemId or ParentId foreign keys. Each of these link tables uses a composite key, so
 * the same pair cannot be stored twice. The remaining entities get only lookup indexes.
 */
using Hd.Replying;
using Jalrizo.Esc.Eventing;
using Jalrizo.Esc.Labels;
using Jalrizo.Esc.Push;
using Jalrizo.Esc.Sources;
using Jalrizo.Esc.Standards;
using Jalrizo.Esc.Transfers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;
using Volo.Abp.SettingManagement;

namespace Jalrizo.Esc.EntityFrameworkCore;

public class EscDbContext(DbContextOptions<EscDbContext> options) : AbpDbContext<EscDbContext>(options)
{
    protected override void OnModelCreating(ModelBuilder builder)
    {
        // The base call and the two Configure calls add the ABP and library tables before this
        // module's own entities.
        base.OnModelCreating(builder);
        builder.ConfigureSettingManagement();
        builder.ConfigureReplying();

        builder.Entity<EventItem>(b =>
        {
            // Code is indexed but not unique, so lookups by code take the first match.
            b.HasIndex(x => x.Code);
            b.HasMany(x => x.Labels).WithOne().HasForeignKey(x => x.EventItemId);
            b.HasMany(x => x.Attachments).WithOne().HasForeignKey(x => x.EventItemId);
            b.HasMany(x => x.ItemWatches).WithOne().HasForeignKey(x => x.EventItemId);
            b.HasMany(x => x.Orders).WithOne().HasForeignKey(x => x.EventItemId);
            b.HasMany(x => x.CopyToUsers).WithOne().HasForeignKey(x => x.EventItemId);
            b.HasMany(x => x.OrganizationUnits).WithOne().HasForeignKey(x => x.EventItemId);
            b.HasMany(x => x.Merges).WithOne().HasForeignKey(x => x.ParentId);
        });
        builder.Entity<EventItemLabel>(b =>
        {
            b.HasKey(x => new { x.EventItemId, x.LabelId });
            b.HasOne(x => x.Label).WithMany().HasForeignKey(x => x.LabelId);
        });
        builder.Entity<EventItemMerge>(b =>
        {
            b.HasKey(x => new { x.ParentId, x.ChildId });
            // Deleting a child item does not cascade to the merge rows that point at it.
            b.HasOne(x => x.Child).WithMany().HasForeignKey(x => x.ChildId).OnDelete(DeleteBehavior.NoAction);
        });
        builder.Entity<EventItemAttachment>().HasKey(x => new { x.EventItemId, x.FileToken });
        builder.Entity<EventItemWatch>().HasKey(x => new { x.EventItemId, x.UserId });
        builder.Entity<EventItemOrder>().HasKey(x => new { x.EventItemId, x.OrderCode });
        builder.Entity<EventItemCopyToUser>().HasKey(x => new { x.EventItemId, x.UserId });
        builder.Entity<EventItemOrganizationUnit>().HasKey(x => new { x.EventItemId, x.OrganizationUnitId });

        builder.Entity<EventItemSubscribeLabel>().HasIndex(x => x.UserId);
        builder.Entity<EventItemTodo>();
        builder.Entity<EventItemAuditRecord>().HasIndex(x => x.EventItemId);
        builder.Entity<DeviceInspectResultEventItem>().HasIndex(x => x.EventItemId);
        builder.Entity<DeviceInspectItemEventItem>().HasIndex(x => x.EventItemId);
        // Like the other HasIndex calls here, this index is not unique.
        builder.Entity<EventLabel>().HasIndex(x => x.Text);
        builder.Entity<EventSource>().HasIndex(x => x.Key);
        builder.Entity<EventStandard>();
        builder.Entity<EventTransfer>();
        builder.Entity<EventPushItem>().HasIndex(x => x.Name);
        builder.Entity<EventPushRecord>().HasIndex(x => x.EventCode);
    }
}

[DependsOn(typeof(EscDomainModule), typeof(AbpEntityFrameworkCoreModule))]
public class EscEntityFrameworkCoreModule : AbpModule
{
    /// <summary>
    /// Uses the connection string named Default from configuration.
    /// </summary>
    public override void ConfigureServices(ServiceConfigurationContext context) =>
        context.Services.AddAbpDbContext<EscDbContext>(o => o.UseSqlite(context.Services.GetConfiguration().GetConnectionString("Default")));
}
