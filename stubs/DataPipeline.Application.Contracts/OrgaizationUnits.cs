// Stand-in for DataPipeline.Application.Contracts: organisation unit lookup over the configured units.
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;

namespace DataPipeline.Application.Contracts.OrgaizationUnits;

public class HdOrganizationUnitWithDetailsDto
{
    public Guid Id { get; set; }
    public Guid? ParentId { get; set; }
    public string DisplayName { get; set; }
    public string FullDisplayName { get; set; }
}

public class HdIdentityUserDto
{
    public Guid Id { get; set; }
    public string UserName { get; set; }
    public string Name { get; set; }
    public string Surname { get; set; }

    public string GetFullName() => Name + Surname;
}

public class HdGetIdentityUsersInput : PagedResultRequestDto;

public interface IHdOrganizationUnitLookupAppService
{
    Task<ListResultDto<HdOrganizationUnitWithDetailsDto>> GetListAllAsync();
    Task<ListResultDto<HdOrganizationUnitWithDetailsDto>> GetListAllAsync(Guid parentId);
    Task<HdOrganizationUnitWithDetailsDto> GetAsync(Guid id);
    Task<PagedResultDto<HdIdentityUserDto>> GetMembersAsync(Guid id, HdGetIdentityUsersInput input);
}

public class HdOrganizationUnitLookupAppService(DataPipelineDirectory directory) : IHdOrganizationUnitLookupAppService, ITransientDependency
{
    public async Task<ListResultDto<HdOrganizationUnitWithDetailsDto>> GetListAllAsync() => new(directory.Units);

    public async Task<ListResultDto<HdOrganizationUnitWithDetailsDto>> GetListAllAsync(Guid parentId) =>
        new(directory.Descendants(parentId).ToList());

    public async Task<HdOrganizationUnitWithDetailsDto> GetAsync(Guid id) =>
        directory.Units.FirstOrDefault(x => x.Id == id) ?? throw new EntityNotFoundException(typeof(HdOrganizationUnitWithDetailsDto), id);

    public async Task<PagedResultDto<HdIdentityUserDto>> GetMembersAsync(Guid id, HdGetIdentityUsersInput input)
    {
        var members = directory.Users.Where(x => x.OrganizationUnitIds.Contains(id)).ToList<HdIdentityUserDto>();
        return new(members.Count, members.Skip(input.SkipCount).Take(input.MaxResultCount).ToList());
    }
}
