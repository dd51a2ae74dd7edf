// Stand-in for Hd.Todo: todo item and source DTOs.
namespace Hd.Todo.Items.Dtos;

public class CreateTodoItemDto
{
    public string Title { get; set; }
    public string Description { get; set; }
    public DateTime? PBeginTime { get; set; }
    public DateTime? PEndTime { get; set; }
    public Guid? DutyOrganizationUnit { get; set; }
    public Guid? DutyOfficer { get; set; }
    public string SourceToken { get; set; }
    public string SourceData { get; set; }
    public string DeviceCode { get; set; }
}

public class TodoItemDto : CreateTodoItemDto
{
    public Guid Id { get; set; }
}

public class TodoItemSourceDto
{
    public string Name { get; set; }
    public string Token { get; set; }
}
