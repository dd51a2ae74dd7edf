// Stand-in for Volo.Abp.EntityFrameworkCore: DbContext base (audit fields, JSON extra properties, entity events).
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.EventBus;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Volo.Abp.EntityFrameworkCore;

/// <summary>
/// ABP's DbContext also applies global filters for soft-deleted and multi-tenant entities, but this
/// stub applies none, so IMultiTenant rows of every tenant are returned.
/// </summary>
public abstract class AbpDbContext<TDbContext>(DbContextOptions<TDbContext> options) : DbContext(options)
    where TDbContext : DbContext
{
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<ExtraPropertyDictionary>()
            .HaveConversion<ExtraPropertiesConverter, ExtraPropertiesComparer>();
    }

    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        var now = LazyServiceProvider?.LazyGetRequiredService<IClock>().Now ?? DateTime.Now;
        var userId = LazyServiceProvider?.LazyGetRequiredService<ICurrentUser>().Id;
        var events = new List<object>();
        // As ABP does, an aggregate whose child collection changed counts as updated.
        foreach (var entry in ChangeTracker.Entries<IHasExtraProperties>().Where(e => e.State == EntityState.Unchanged && e.Collections.Any(c => c.IsModified)).ToList())
        {
            entry.State = EntityState.Modified;
        }

        foreach (var entry in ChangeTracker.Entries().ToList())
        {
            if (entry.State == EntityState.Added)
            {
                SetIfDefault(entry, "CreationTime", now);
                SetIfDefault(entry, "CreatorId", userId);
                events.Add(Activator.CreateInstance(typeof(EntityCreatedEventData<>).MakeGenericType(entry.Entity.GetType()), entry.Entity));
            }
            else if (entry.State == EntityState.Modified)
            {
                Set(entry, "LastModificationTime", now);
                Set(entry, "LastModifierId", userId);
                events.Add(Activator.CreateInstance(typeof(EntityUpdatedEventData<>).MakeGenericType(entry.Entity.GetType()), entry.Entity));
            }
        }

        var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        var eventBus = LazyServiceProvider?.LazyGetRequiredService<ILocalEventBus>();
        foreach (var eventData in eventBus == null ? [] : events)
        {
            await eventBus.PublishAsync(eventData.GetType(), eventData);
        }

        return result;
    }

    private static void Set(EntityEntry entry, string name, object value)
    {
        if (entry.Metadata.FindProperty(name) != null)
        {
            entry.Property(name).CurrentValue = value;
        }
    }

    private static void SetIfDefault(EntityEntry entry, string name, object value)
    {
        if (entry.Metadata.FindProperty(name) != null && entry.Property(name).CurrentValue is null or DateTime { Ticks: 0 })
        {
            entry.Property(name).CurrentValue = value;
        }
    }
}

/// <summary>
/// Values read back here are JsonElement instances, because default System.Text.Json options
/// deserialize object values that way, whereas ABP's converter turns them back into strings,
/// numbers and booleans.
/// </summary>
public class ExtraPropertiesConverter() : ValueConverter<ExtraPropertyDictionary, string>(
    v => JsonSerializer.Serialize(v, (JsonSerializerOptions)null),
    s => string.IsNullOrEmpty(s) ? new ExtraPropertyDictionary() : JsonSerializer.Deserialize<ExtraPropertyDictionary>(s, (JsonSerializerOptions)null));

public class ExtraPropertiesComparer() : ValueComparer<ExtraPropertyDictionary>(
    (a, b) => JsonSerializer.Serialize(a, (JsonSerializerOptions)null) == JsonSerializer.Serialize(b, (JsonSerializerOptions)null),
    v => JsonSerializer.Serialize(v, (JsonSerializerOptions)null).GetHashCode(),
    v => JsonSerializer.Deserialize<ExtraPropertyDictionary>(JsonSerializer.Serialize(v, (JsonSerializerOptions)null), (JsonSerializerOptions)null));
