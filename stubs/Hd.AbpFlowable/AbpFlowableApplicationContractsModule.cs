// Stand-in for Hd.AbpFlowable: the module.
using Volo.Abp.Modularity;

namespace Hd.AbpFlowable;

public class AbpFlowableApplicationContractsModule : AbpModule;
