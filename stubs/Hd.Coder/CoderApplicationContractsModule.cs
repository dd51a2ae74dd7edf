// Stand-in for Hd.Coder: the module.
using Volo.Abp.Modularity;

namespace Hd.Coder;

public class CoderApplicationContractsModule : AbpModule;
