// Stand-in for Hd.EquipmentManagement: devices from configuration (not served over HTTP).
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;

namespace Hd.EquipmentManagement.Devices;

public class DeviceDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Code { get; set; }
}

public interface IDeviceAppService
{
    Task<DeviceDto> GetAsync(Guid id);
}

// Devices from configuration section "EquipmentManagement:Devices".
public class DeviceAppService(IConfiguration configuration) : IDeviceAppService, ITransientDependency
{
    public async Task<DeviceDto> GetAsync(Guid id) =>
        configuration.GetSection("EquipmentManagement:Devices").Get<List<DeviceDto>>()?.FirstOrDefault(x => x.Id == id)
        ?? throw new EntityNotFoundException(typeof(DeviceDto), id);
}
