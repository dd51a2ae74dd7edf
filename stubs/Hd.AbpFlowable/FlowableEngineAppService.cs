// Stand-in for Hd.AbpFlowable: the caller plays the workflow engine, delivering task/process events to the handlers.
using Hd.AbpFlowable.Flowables;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Services;

namespace Hd.AbpFlowable;

[Authorize]
public class FlowableEngineAppService : ApplicationService
{
    public async Task CompleteTaskAsync(TaskInstanceCompletedEventData input)
    {
        foreach (var handler in LazyServiceProvider.LazyGetRequiredService<IEnumerable<ITaskInstanceCompletedEventHandler>>())
            await handler.DoWorkAsync(input);
    }

    public async Task EndProcessAsync(ProcessInstanceEndEventData input)
    {
        foreach (var handler in LazyServiceProvider.LazyGetRequiredService<IEnumerable<IProcessInstanceEndEventHandler>>())
            await handler.HandleEventAsync(input);
    }
}
