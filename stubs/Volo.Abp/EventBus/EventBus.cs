// Stand-in for Volo.Abp.EventBus: in-process local and distributed event buses.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Uow;

namespace Volo.Abp.EventBus
{
    public interface ILocalEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface ILocalEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class;
        Task PublishAsync(Type eventType, object eventData);
    }

    /// <summary>The registered implementation types, collected after all modules configured services, so that handlers and jobs are found by what they implement.</summary>
    public class AbpHandlerTypes
    {
        private readonly ConcurrentDictionary<Type, Type[]> _implementing = new();

        public List<Type> Types { get; } = new();

        public Type[] Implementing(Type serviceType) => _implementing.GetOrAdd(serviceType, t => Types.Where(t.IsAssignableFrom).ToArray());
    }

    public class EventHandlerInvoker(AbpHandlerTypes handlerTypes, IUnitOfWorkManager unitOfWorkManager) : ISingletonDependency
    {
        public async Task InvokeAsync(Type handlerInterface, Type eventType, object eventData)
        {
            var closed = handlerInterface.MakeGenericType(eventType);
            var handlers = handlerTypes.Implementing(closed);
            if (handlers.Length == 0)
            {
                return;
            }

            var current = unitOfWorkManager.Current;
            using var uow = current == null ? unitOfWorkManager.Begin(requiresNew: true) : null;
            var provider = (uow ?? current).ServiceProvider;
            // A handler that throws stops the remaining handlers and skips CompleteAsync here,
            // whereas ABP's bus runs every handler, collects the exceptions and rethrows them
            // afterwards.
            foreach (var handlerType in handlers)
            {
                var handler = provider.GetRequiredService(handlerType);
                await (Task)closed.GetMethod("HandleEventAsync")!.Invoke(handler, [eventData])!;
            }

            if (uow != null)
            {
                await uow.CompleteAsync();
            }
        }
    }

    public class LocalEventBus(EventHandlerInvoker invoker) : ILocalEventBus, ISingletonDependency
    {
        public Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class => PublishAsync(typeof(TEvent), eventData);

        /// <summary>
        /// Handlers run at once here, while ABP's local bus by default defers publishing until the
        /// current unit of work completes.
        /// </summary>
        public Task PublishAsync(Type eventType, object eventData) => invoker.InvokeAsync(typeof(ILocalEventHandler<>), eventType, eventData);
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class;
    }

    public class LocalDistributedEventBus(EventHandlerInvoker invoker) : IDistributedEventBus, ISingletonDependency
    {
        public Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class
            => invoker.InvokeAsync(typeof(IDistributedEventHandler<>), typeof(TEvent), eventData);
    }
}
