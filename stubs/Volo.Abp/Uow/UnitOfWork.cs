// Stand-in for Volo.Abp.Uow: a unit of work is a DI scope's DbContext; completing it saves.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Uow;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
public class UnitOfWorkAttribute : Attribute
{
    public bool? IsTransactional { get; }

    public UnitOfWorkAttribute()
    {
    }

    public UnitOfWorkAttribute(bool isTransactional)
    {
        IsTransactional = isTransactional;
    }
}

public interface IUnitOfWork : IDisposable
{
    IServiceProvider ServiceProvider { get; }
    Task SaveChangesAsync(CancellationToken cancellationToken = default);
    Task CompleteAsync(CancellationToken cancellationToken = default);
    void OnCompleted(Func<Task> handler);
}

public interface IUnitOfWorkManager
{
    IUnitOfWork Current { get; }
    IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false);
    IUnitOfWork Begin(IServiceProvider scopedServiceProvider);
}

public class UnitOfWork(UnitOfWork outer, IServiceProvider serviceProvider, IDisposable scope, Action<UnitOfWork> onDispose) : IUnitOfWork
{
    private readonly List<Func<Task>> _completedHandlers = new();

    public UnitOfWork Outer { get; } = outer;
    public UnitOfWork Previous { get; private set; }
    public IServiceProvider ServiceProvider { get; } = serviceProvider;

    public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        await ServiceProvider.GetService<DbContext>()!.SaveChangesAsync(cancellationToken);
    }

    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        // A nested unit of work saves the shared DbContext here as well, whereas in ABP a child
        // unit of work's completion does nothing and only the outermost one saves.
        await SaveChangesAsync(cancellationToken);
        if (Outer != null)
        {
            return;
        }

        for (var i = 0; i < _completedHandlers.Count; i++)
        {
            await _completedHandlers[i]();
        }
    }

    public void OnCompleted(Func<Task> handler)
    {
        var root = this;
        while (root.Outer != null)
        {
            root = root.Outer;
        }

        root._completedHandlers.Add(handler);
    }

    internal void SetPrevious(UnitOfWork previous) => Previous = previous;

    public void Dispose()
    {
        onDispose(this);
        scope?.Dispose();
    }
}

public class UnitOfWorkManager(IServiceScopeFactory serviceScopeFactory) : IUnitOfWorkManager, ISingletonDependency
{
    private static readonly AsyncLocal<UnitOfWork> CurrentUow = new();

    public IUnitOfWork Current => CurrentUow.Value;

    /// <summary>
    /// isTransactional is ignored in this stub, so no transaction is begun, unlike ABP, which opens
    /// one for a transactional unit of work.
    /// </summary>
    public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false)
    {
        var current = CurrentUow.Value;
        if (!requiresNew && current != null)
        {
            return Set(new UnitOfWork(current, current.ServiceProvider, null, Restore));
        }

        var scope = serviceScopeFactory.CreateScope();
        return Set(new UnitOfWork(null, scope.ServiceProvider, scope, Restore));
    }

    public IUnitOfWork Begin(IServiceProvider scopedServiceProvider)
    {
        return Set(new UnitOfWork(null, scopedServiceProvider, null, Restore));
    }

    private UnitOfWork Set(UnitOfWork uow)
    {
        uow.SetPrevious(CurrentUow.Value);
        CurrentUow.Value = uow;
        return uow;
    }

    private static void Restore(UnitOfWork uow)
    {
        if (CurrentUow.Value == uow)
        {
            CurrentUow.Value = uow.Previous;
        }
    }
}
