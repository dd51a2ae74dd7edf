/*
 * Produces event codes by asking a remote code-generator service for the next code under a fixed
 * business name, passing a fixed prefix parameter.
 */
using Hd.Coder.Coding;
using Hd.Coder.Coding.Dtos;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Threading;

namespace Jalrizo.Esc.Eventing;

public class RemoteEventCodeGenerator : IEventCodeGenerator, ITransientDependency
{
    private readonly ICodeGeneratorAppService _codeGeneratorAppService;

    public RemoteEventCodeGenerator(ICodeGeneratorAppService codeGeneratorAppService)
    {
        _codeGeneratorAppService = codeGeneratorAppService;
    }

    public string Create(EventItem item, int currentOrder = 0)
    {
        // AsyncHelper.RunSync blocks the calling thread until the remote call finishes, so Create
        // can return the code string itself rather than a task.
        return AsyncHelper.RunSync(()=> _codeGeneratorAppService.GetNextCodeAsync(new GetCodeRequestDto
        {
            BusinessName = "Coder.EscCode",
            Parameters = new List<NameValue>
            {
                new NameValue("EscPrefix", "BX")
            }
        }));
    }
}
