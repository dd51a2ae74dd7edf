// Stand-in for Hd.AbpFlowable: process starting (recorded in memory), workflow event data and handler contracts.
using System.Collections.Concurrent;
using Hd.AbpFlowable.ProcessInstances.Dtos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.DependencyInjection;

namespace Hd.AbpFlowable.Flowables;

public enum TaskInstanceResult { Unknown, Pass, Reject }

public enum ProcessInstanceResult { Unknown, Pass, Reject, Refuse, Deleted }

public class TaskInstanceCompletedEventData
{
    public string BusinessType { get; set; }
    public string BusinessId { get; set; }
    public Guid? TenantId { get; set; }
    public Guid UserId { get; set; }
    public TaskInstanceResult Outcome { get; set; }
    public string Remark { get; set; }
}

public class ProcessInstanceEndEventData
{
    public string BusinessType { get; set; }
    public string BusinessId { get; set; }
    public Guid? TenantId { get; set; }
    public Guid UserId { get; set; }
    public ProcessInstanceResult Result { get; set; }
}

public interface ITaskInstanceCompletedEventHandler
{
    Task DoWorkAsync(TaskInstanceCompletedEventData eventData);
}

public interface IProcessInstanceEndEventHandler
{
    Task HandleEventAsync(ProcessInstanceEndEventData eventData);
}

public abstract class ProcessInstanceEndEventHandlerBase : IProcessInstanceEndEventHandler, ITransientDependency
{
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

    protected ILogger Logger => LazyServiceProvider?.LazyGetService<ILoggerFactory>()?.CreateLogger(GetType()) ?? NullLogger.Instance;

    public abstract Task HandleEventAsync(ProcessInstanceEndEventData eventData);
}

public interface IRemoteProcessInstanceManager
{
    Task<StartProcessInstanceResultDto> StartProcessAsync(StartProcessInstanceDto input);
}

public class RemoteProcessInstanceManager : IRemoteProcessInstanceManager, ISingletonDependency
{
    private readonly ConcurrentDictionary<string, StartProcessInstanceDto> _instances = new();

    public async Task<StartProcessInstanceResultDto> StartProcessAsync(StartProcessInstanceDto input)
    {
        var id = Guid.NewGuid().ToString("N");
        _instances[id] = input;
        return new StartProcessInstanceResultDto { ProcessInstanceId = id };
    }
}
