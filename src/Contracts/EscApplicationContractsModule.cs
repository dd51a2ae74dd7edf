/*
 * Declares an ABP module with no dependencies or registrations of its own.
 */
using Volo.Abp.Modularity;

namespace Jalrizo.Esc;

public class EscApplicationContractsModule : AbpModule;
