// Stand-in for Volo.Abp.Settings and Volo.Abp.SettingManagement: setting values stored as rows in the module's database.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Settings
{
    public interface ISettingProvider
    {
        Task<string> GetOrNullAsync(string name);
    }

    public class SettingProvider(SettingManagement.ISettingManager settingManager, ICurrentTenant currentTenant) : ISettingProvider, ITransientDependency
    {
        /// <summary>
        /// ABP looks up a setting definition first and throws for an undefined name, and it also
        /// consults user and global providers, while this stub only checks tenant, then host, then
        /// configuration and returns null for unknown names.
        /// </summary>
        public async Task<string> GetOrNullAsync(string name)
        {
            var value = await settingManager.GetOrNullForCurrentTenantAsync(name, fallback: currentTenant.Id == null);
            if (value == null && currentTenant.Id != null)
            {
                using (currentTenant.Change(null))
                {
                    value = await settingManager.GetOrNullForCurrentTenantAsync(name);
                }
            }

            return value;
        }
    }
}

namespace Volo.Abp.SettingManagement
{
    /// <summary>
    /// ABP's setting rows are keyed by provider name and provider key, while this stub keys them by
    /// TenantId alone, so it has no user-level values.
    /// </summary>
    public class Setting : Entity<Guid>
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public Guid? TenantId { get; set; }

        protected Setting()
        {
        }

        public Setting(Guid id, string name, string value, Guid? tenantId) : base(id)
        {
            Name = name;
            Value = value;
            TenantId = tenantId;
        }
    }

    public interface ISettingManager
    {
        Task<string> GetOrNullForCurrentTenantAsync(string name, bool fallback = true);
        Task SetForCurrentTenantAsync(string name, string value, bool forceToSet = false);
    }

    /// <summary>A tenant's stored value; with fallback, configuration <c>Settings:&lt;name&gt;</c> when none is stored.</summary>
    public class SettingManager(IRepository<Setting, Guid> repository, ICurrentTenant currentTenant, IConfiguration configuration)
        : ISettingManager, ITransientDependency
    {
        public async Task<string> GetOrNullForCurrentTenantAsync(string name, bool fallback = true)
        {
            var setting = await FindAsync(name);
            return setting?.Value ?? (fallback ? configuration[$"Settings:{name}"] : null);
        }

        public async Task SetForCurrentTenantAsync(string name, string value, bool forceToSet = false)
        {
            var setting = await FindAsync(name);
            if (value == null)
            {
                if (setting != null)
                {
                    await repository.DeleteAsync(setting, autoSave: true);
                }
            }
            else if (setting == null)
            {
                await repository.InsertAsync(new Setting(Guid.NewGuid(), name, value, currentTenant.Id), autoSave: true);
            }
            else
            {
                setting.Value = value;
                await repository.UpdateAsync(setting, autoSave: true);
            }
        }

        private Task<Setting> FindAsync(string name)
        {
            var tenantId = currentTenant.Id;
            return repository.FirstOrDefaultAsync(x => x.Name == name && x.TenantId == tenantId);
        }
    }

    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpSettingManagementDomainModule : AbpModule
    {
    }

    public static class SettingManagementModelBuilderExtensions
    {
        public static void ConfigureSettingManagement(this ModelBuilder builder)
        {
            builder.Entity<Setting>(b =>
            {
                b.ToTable("AbpSettings");
                b.HasIndex(x => new { x.Name, x.TenantId });
            });
        }
    }
}
