// Stand-in for Hd.Todo: todo items kept in memory and todo sources from configuration (not served over HTTP).
using System.Collections.Concurrent;
using Hd.Todo.Items.Dtos;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Hd.Todo.Items;

public interface ITodoItemAppService
{
    Task<TodoItemDto> CreateAsync(CreateTodoItemDto input);
}

public interface ITodoItemSourceAppService
{
    Task<TodoItemSourceDto> GetByNameAsync(string name);
}

public class TodoItemAppService : ITodoItemAppService, ISingletonDependency
{
    private readonly ConcurrentDictionary<Guid, TodoItemDto> _items = new();

    public async Task<TodoItemDto> CreateAsync(CreateTodoItemDto input)
    {
        var item = new TodoItemDto
        {
            Id = Guid.NewGuid(), Title = input.Title, Description = input.Description, PBeginTime = input.PBeginTime,
            PEndTime = input.PEndTime, DutyOrganizationUnit = input.DutyOrganizationUnit, DutyOfficer = input.DutyOfficer,
            SourceToken = input.SourceToken, SourceData = input.SourceData, DeviceCode = input.DeviceCode
        };
        return _items[item.Id] = item;
    }
}

// Sources from configuration section "Todo:Sources".
public class TodoItemSourceAppService(IConfiguration configuration) : ITodoItemSourceAppService, ITransientDependency
{
    public async Task<TodoItemSourceDto> GetByNameAsync(string name) =>
        configuration.GetSection("Todo:Sources").Get<List<TodoItemSourceDto>>()?.FirstOrDefault(x => x.Name == name);
}
