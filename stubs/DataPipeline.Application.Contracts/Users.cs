// Stand-in for DataPipeline.Application.Contracts: user lookup over the configured users.
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Volo.Abp.DependencyInjection;

namespace DataPipeline.Application.Contracts.Users;

public interface IHdUserAppService
{
    Task<List<HdOrganizationUnitWithDetailsDto>> GetOrganizationUnitsAsync(Guid userId, bool includeChildren);
    Task<HdIdentityUserDto> FindByIdAsync(Guid id);
}

public class HdUserAppService(DataPipelineDirectory directory) : IHdUserAppService, ITransientDependency
{
    public async Task<List<HdOrganizationUnitWithDetailsDto>> GetOrganizationUnitsAsync(Guid userId, bool includeChildren)
    {
        var ids = directory.Users.FirstOrDefault(x => x.Id == userId)?.OrganizationUnitIds ?? [];
        var units = directory.Units.Where(x => ids.Contains(x.Id));
        return (includeChildren ? units.Concat(units.SelectMany(x => directory.Descendants(x.Id))) : units).Distinct().ToList();
    }

    public async Task<HdIdentityUserDto> FindByIdAsync(Guid id) => directory.Users.FirstOrDefault(x => x.Id == id);
}
