// Stand-in for Hd.AbpFlowable: the caller plays the workflow engine, delivering task/process events to the handlers.
using Hd.AbpFlowable.Flowables;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.EventBus;
using Volo.Abp.Application.Services;

namespace Hd.AbpFlowable;

[Authorize]
public class FlowableEngineAppService : ApplicationService
{
    private AbpHandlerTypes HandlerTypes => LazyServiceProvider.LazyGetRequiredService<AbpHandlerTypes>();

    public async Task CompleteTaskAsync(TaskInstanceCompletedEventData input)
    {
        foreach (var type in HandlerTypes.Implementing(typeof(ITaskInstanceCompletedEventHandler)))
            await ((ITaskInstanceCompletedEventHandler)LazyServiceProvider.LazyGetRequiredService(type)).DoWorkAsync(input);
    }

    public async Task EndProcessAsync(ProcessInstanceEndEventData input)
    {
        foreach (var type in HandlerTypes.Implementing(typeof(IProcessInstanceEndEventHandler)))
            await ((IProcessInstanceEndEventHandler)LazyServiceProvider.LazyGetRequiredService(type)).HandleEventAsync(input);
    }
}
