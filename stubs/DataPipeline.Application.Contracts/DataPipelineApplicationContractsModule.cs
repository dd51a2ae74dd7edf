// Stand-in for DataPipeline.Application.Contracts: the module, the configured directory and the permission checker.
using System.Security.Claims;
using System.Security.Principal;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Claims;

namespace DataPipeline.Application.Contracts;

public class DataPipelineApplicationContractsModule : AbpModule;

// Org units and users from configuration section "DataPipeline".
public class DataPipelineDirectory : ISingletonDependency
{
    public List<HdOrganizationUnitWithDetailsDto> Units { get; }
    public List<User> Users { get; }

    public DataPipelineDirectory(IConfiguration configuration)
    {
        Units = configuration.GetSection("DataPipeline:OrganizationUnits").Get<List<HdOrganizationUnitWithDetailsDto>>() ?? [];
        Users = configuration.GetSection("DataPipeline:Users").Get<List<User>>() ?? [];
        foreach (var unit in Units)
            unit.FullDisplayName = FullName(unit);
    }

    private string FullName(HdOrganizationUnitWithDetailsDto unit) =>
        Units.FirstOrDefault(x => x.Id == unit.ParentId) is { } parent ? FullName(parent) + "/" + unit.DisplayName : unit.DisplayName;

    public IEnumerable<HdOrganizationUnitWithDetailsDto> Descendants(Guid id) =>
        Units.Where(x => x.ParentId == id).SelectMany(x => Descendants(x.Id).Prepend(x));

    public class User : HdIdentityUserDto
    {
        public List<Guid> OrganizationUnitIds { get; set; } = [];
        public List<string> Permissions { get; set; } = [];
    }
}

public class HdPermissionChecker(DataPipelineDirectory directory, ICurrentPrincipalAccessor principalAccessor)
    : IPermissionChecker, ITransientDependency
{
    public Task<bool> IsGrantedAsync(string name) => IsGrantedAsync(principalAccessor.Principal, name);

    public Task<bool> IsGrantedAsync(ClaimsPrincipal principal, string name)
    {
        var userId = principal?.FindUserId();
        return Task.FromResult(userId != null && directory.Users.Any(x => x.Id == userId && x.Permissions.Contains(name)));
    }
}
