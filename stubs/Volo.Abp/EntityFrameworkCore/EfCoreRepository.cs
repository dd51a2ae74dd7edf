// Stand-in for Volo.Abp.EntityFrameworkCore: the generic EF Core repository, DbContext registration and module.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Volo.Abp.EntityFrameworkCore
{
    public interface IDbContextProvider<TDbContext>
    {
        Task<TDbContext> GetDbContextAsync();
    }

    public class DbContextProvider<TDbContext>(IUnitOfWorkManager unitOfWorkManager, IServiceProvider serviceProvider)
        : IDbContextProvider<TDbContext>
    {
        public Task<TDbContext> GetDbContextAsync()
        {
            // ABP's provider throws when no unit of work is active, but this stub falls back to
            // the injected provider, so a repository works outside a unit of work here.
            var provider = unitOfWorkManager.Current?.ServiceProvider ?? serviceProvider;
            return Task.FromResult(provider.GetRequiredService<TDbContext>());
        }
    }

    public class EfCoreRepository<TDbContext, TEntity, TKey>(IDbContextProvider<TDbContext> dbContextProvider)
        : IRepository<TEntity, TKey>, ITransientDependency
        where TDbContext : DbContext
        where TEntity : class, IEntity<TKey>
    {
        protected Task<TDbContext> GetDbContextAsync() => dbContextProvider.GetDbContextAsync();

        protected async Task<DbSet<TEntity>> GetDbSetAsync() => (await GetDbContextAsync()).Set<TEntity>();

        public virtual async Task<IQueryable<TEntity>> GetQueryableAsync() => await GetDbSetAsync();

        /// <summary>
        /// ABP applies the DefaultWithDetailsFunc configured for the entity here, but this stub
        /// does not, so includeDetails loads no related data.
        /// </summary>
        public virtual Task<IQueryable<TEntity>> WithDetailsAsync() => GetQueryableAsync();

        public async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            await dbContext.Set<TEntity>().AddAsync(entity, cancellationToken);
            await SaveAsync(dbContext, autoSave, cancellationToken);
            return entity;
        }

        public async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            if (dbContext.Entry(entity).State == EntityState.Detached)
            {
                dbContext.Update(entity);
            }

            await SaveAsync(dbContext, autoSave, cancellationToken);
            return entity;
        }

        public async Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            dbContext.Remove(entity);
            await SaveAsync(dbContext, autoSave, cancellationToken);
        }

        public async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var entity = await FindAsync(id, false, cancellationToken);
            if (entity != null)
            {
                await DeleteAsync(entity, autoSave, cancellationToken);
            }
        }

        public async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            return await FindAsync(id, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);
        }

        public async Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            var query = includeDetails ? await WithDetailsAsync() : await GetQueryableAsync();
            return await query.FirstOrDefaultAsync(e => e.Id.Equals(id), cancellationToken);
        }

        public async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            return await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).Where(predicate).ToListAsync(cancellationToken);
        }

        public async Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        {
            return await (await GetQueryableAsync()).FirstOrDefaultAsync(predicate, cancellationToken);
        }

        public async Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        {
            return await (await GetQueryableAsync()).CountAsync(predicate, cancellationToken);
        }

        public async Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        {
            return await (await GetQueryableAsync()).AnyAsync(predicate, cancellationToken);
        }

        public async Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression, CancellationToken cancellationToken = default)
            where TProperty : class
        {
            var collection = (await GetDbContextAsync()).Entry(entity).Collection(propertyExpression);
            if (!collection.IsLoaded)
            {
                await collection.LoadAsync(cancellationToken);
            }
        }

        private static async Task SaveAsync(DbContext dbContext, bool autoSave, CancellationToken cancellationToken)
        {
            if (autoSave)
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }
    }

    public class EfCoreRepository<TEntity, TKey>(IDbContextProvider<DbContext> dbContextProvider)
        : EfCoreRepository<DbContext, TEntity, TKey>(dbContextProvider)
        where TEntity : class, IEntity<TKey>;

    public class EfCoreAsyncQueryableExecuter : IAsyncQueryableExecuter, ITransientDependency
    {
        public Task<T> FirstOrDefaultAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) => queryable.FirstOrDefaultAsync(cancellationToken);
        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) => queryable.ToListAsync(cancellationToken);
    }

    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpEntityFrameworkCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddTransient(typeof(IDbContextProvider<>), typeof(DbContextProvider<>));
            // Every IRepository<TEntity,TKey> resolves to whichever DbContext AddAbpDbContext last
            // mapped DbContext to, whereas ABP registers repositories per DbContext through
            // AddDefaultRepositories.
            context.Services.AddTransient(typeof(IRepository<,>), typeof(EfCoreRepository<,>));
        }
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<T> FirstOrDefaultAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpEfCoreServiceCollectionExtensions
    {
        /// <summary>
        /// ABP's AddAbpDbContext takes a registration-options action and reads provider options
        /// from AbpDbContextOptions, while this stub passes the builder action straight to
        /// AddDbContext.
        /// </summary>
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services, Action<DbContextOptionsBuilder> optionsAction)
            where TDbContext : DbContext
        {
            services.AddDbContext<TDbContext>(optionsAction);
            services.AddScoped<DbContext>(sp => sp.GetRequiredService<TDbContext>());
            return services;
        }
    }
}
