// Stand-in for Hd.AbpFlowable: process start request and result.
namespace Hd.AbpFlowable.ProcessInstances.Dtos;

public class StartProcessInstanceDto
{
    public string BusinessKey { get; set; }
    public string BusinessType { get; set; }
    public string Name { get; set; }
    public Guid? OverrideDefinitionTenantId { get; set; }
    public string ProcessDefinitionKey { get; set; }
    public Guid? StartUserId { get; set; }
    public Guid? DepartmentId { get; set; }
}

public class StartProcessInstanceResultDto
{
    public string ProcessInstanceId { get; set; }
}
