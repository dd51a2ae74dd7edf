// Stand-in for Hd.Todo: the module.
using Volo.Abp.Modularity;

namespace Hd.Todo;

public class TodoApplicationContractsModule : AbpModule;
