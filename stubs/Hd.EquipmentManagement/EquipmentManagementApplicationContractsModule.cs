// Stand-in for Hd.EquipmentManagement: the module.
using Volo.Abp.Modularity;

namespace Hd.EquipmentManagement;

public class EquipmentManagementApplicationContractsModule : AbpModule;
