/*
 * Base class for this module's application services; its constructor points localization at
 * EscResource and object mapping at the application module's mapper.
 */
using Jalrizo.Esc.Eventing;
using Jalrizo.Esc.Localization;
using Volo.Abp.Application.Services;

namespace Jalrizo.Esc;

public abstract class EscAppService : ApplicationService
{
    public EventItemHelper EventItemHelper { get; set; }
    public EventingErrorDescriber ErrorDescriber { get; set; }

    protected EscAppService()
    {
        LocalizationResource = typeof(EscResource);
        ObjectMapperContext = typeof(EscApplicationModule);
    }
}
