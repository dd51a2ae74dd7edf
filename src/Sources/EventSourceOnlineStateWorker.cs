/*
 * Background worker that every 300000 ms (five minutes) clears the Online flag on each channel
 * currently marked online. OnlineAsync sets the flag again whenever a channel reports in, so a
 * channel that stays silent for a whole period shows as offline. The first run waits one full
 * period because RunOnStart is false.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Jalrizo.Esc.Sources;

public class EventSourceOnlineStateWorker : AsyncPeriodicBackgroundWorkerBase
{
    public EventSourceOnlineStateWorker(
        AbpAsyncTimer timer,
        IServiceScopeFactory serviceScopeFactory)
        : base(timer, serviceScopeFactory)
    {
        Timer.Period = 300000;//5分钟;
        Timer.RunOnStart = false;
    }

    [UnitOfWork]
    protected override async Task DoWorkAsync(
        PeriodicBackgroundWorkerContext workerContext)
    {
        // The repository is resolved from the worker context's service provider for each run
        // rather than injected into the constructor.
        var eventSourceRepository = workerContext.ServiceProvider.GetRequiredService<IEventSourceRepository>();

        var onlineEntities = await eventSourceRepository.GetOnlinesAsync();
        foreach (var entity in onlineEntities)
        {
            entity.Online = false;
            await eventSourceRepository.UpdateAsync(entity, true);
        }
    }
}
