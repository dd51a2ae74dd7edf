// Stand-in for Volo.Abp.BackgroundJobs and Volo.Abp.BackgroundWorkers: an in-process job queue and periodic workers.
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Volo.Abp.BackgroundJobs
{
    public abstract class AsyncBackgroundJob<TArgs>
    {
        public ILogger<AsyncBackgroundJob<TArgs>> Logger { get; set; }

        public abstract Task ExecuteAsync(TArgs args);
    }

    public interface IBackgroundJobManager
    {
        /// <summary>
        /// This stub takes only the arguments, while ABP's EnqueueAsync also takes a priority and
        /// an optional delay.
        /// </summary>
        Task<string> EnqueueAsync<TArgs>(TArgs args);
    }

    public class BackgroundJobManager(IUnitOfWorkManager unitOfWorkManager, BackgroundJobQueue queue) : IBackgroundJobManager, ITransientDependency
    {
        public async Task<string> EnqueueAsync<TArgs>(TArgs args)
        {
            var id = Guid.NewGuid().ToString();
            Func<Task> post = () =>
            {
                queue.Channel.Writer.TryWrite((typeof(TArgs), args));
                return Task.CompletedTask;
            };
            if (unitOfWorkManager.Current != null)
            {
                unitOfWorkManager.Current.OnCompleted(post);
            }
            else
            {
                await post();
            }

            return id;
        }
    }

    public class BackgroundJobQueue : ISingletonDependency
    {
        public Channel<(Type ArgsType, object Args)> Channel { get; } = System.Threading.Channels.Channel.CreateUnbounded<(Type, object)>();
    }

    /// <summary>Runs queued jobs one after another, each in its own scope and unit of work.</summary>
    public class BackgroundJobRunner(BackgroundJobQueue queue, AbpHandlerTypes handlerTypes, IServiceScopeFactory scopeFactory,
        IUnitOfWorkManager unitOfWorkManager, ILogger<BackgroundJobRunner> logger) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await foreach (var (argsType, args) in queue.Channel.Reader.ReadAllAsync(stoppingToken))
            {
                try
                {
                    var jobBase = typeof(AsyncBackgroundJob<>).MakeGenericType(argsType);
                    var jobType = handlerTypes.Implementing(jobBase).First();
                    using var scope = scopeFactory.CreateScope();
                    using var uow = unitOfWorkManager.Begin(scope.ServiceProvider);
                    var job = scope.ServiceProvider.GetRequiredService(jobType);
                    await (Task)jobBase.GetMethod("ExecuteAsync")!.Invoke(job, [args])!;
                    await uow.CompleteAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    // This stub logs a failed job and drops it, while ABP's job worker keeps the
                    // job and retries it later with growing delays until it times out.
                    logger.LogException(ex);
                }
            }
        }
    }
}

namespace Volo.Abp.Threading
{
    public class AbpAsyncTimer : ITransientDependency
    {
        private Timer _timer;

        public Func<AbpAsyncTimer, Task> Elapsed { get; set; } = _ => Task.CompletedTask;
        public int Period { get; set; }
        public bool RunOnStart { get; set; }

        public void Start()
        {
            // Here a tick comes every Period whether or not the previous Elapsed run has finished,
            // while ABP's AbpAsyncTimer schedules the next tick only after a run completes.
            _timer = new Timer(async _ => await Elapsed(this), null, RunOnStart ? 0 : Period, Period);
        }

        public void Stop() => _timer?.Dispose();
    }
}

namespace Volo.Abp.BackgroundWorkers
{
    public class PeriodicBackgroundWorkerContext(IServiceProvider serviceProvider)
    {
        public IServiceProvider ServiceProvider { get; } = serviceProvider;
    }

    public abstract class AsyncPeriodicBackgroundWorkerBase : ISingletonDependency
    {
        protected AbpAsyncTimer Timer { get; }
        protected IServiceScopeFactory ServiceScopeFactory { get; }

        protected AsyncPeriodicBackgroundWorkerBase(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        {
            Timer = timer;
            ServiceScopeFactory = serviceScopeFactory;
            Timer.Elapsed = _ => RunAsync();
        }

        public void Start() => Timer.Start();

        public void StopTimer() => Timer.Stop();

        /// <summary>One run: a new scope and unit of work around <see cref="DoWorkAsync"/>.</summary>
        public async Task RunAsync()
        {
            using var scope = ServiceScopeFactory.CreateScope();
            var unitOfWorkManager = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
            try
            {
                // This stub begins a unit of work around each run, while ABP's periodic worker
                // starts none by itself.
                using var uow = unitOfWorkManager.Begin(scope.ServiceProvider);
                await DoWorkAsync(new PeriodicBackgroundWorkerContext(scope.ServiceProvider));
                await uow.CompleteAsync();
            }
            catch (Exception ex)
            {
                scope.ServiceProvider.GetRequiredService<ILogger<AsyncPeriodicBackgroundWorkerBase>>().LogException(ex);
            }
        }

        protected abstract Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext);
    }

    public static class BackgroundWorkerInitializationExtensions
    {
        public static Task AddBackgroundWorkerAsync<TWorker>(this ApplicationInitializationContext context)
            where TWorker : AsyncPeriodicBackgroundWorkerBase
        {
            var worker = context.ServiceProvider.GetRequiredService<TWorker>();
            worker.Start();
            context.ServiceProvider.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() => worker.StopTimer());
            return Task.CompletedTask;
        }
    }
}
