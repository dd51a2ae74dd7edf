// Stand-in for Volo.Abp.AspNetCore.Mvc: unit of work per action and ABP-shaped JSON errors.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.Uow;

namespace Volo.Abp.AspNetCore.Mvc;

public class AbpUnitOfWorkFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        if (!context.ModelState.IsValid)
        {
            var errors = context.ModelState.SelectMany(e => e.Value!.Errors.Select(x => $"{e.Key}: {x.ErrorMessage}"));
            context.Result = AbpExceptionFilter.Error(400, null, "Your request is not valid! " + string.Join(" ", errors));
            return;
        }
        var services = context.HttpContext.RequestServices;
        using var uow = services.GetRequiredService<IUnitOfWorkManager>().Begin(services);
        var executed = await next();
        if (executed.Exception == null || executed.ExceptionHandled)
            await uow.CompleteAsync(context.HttpContext.RequestAborted);
    }
}

public class AbpExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        var e = context.Exception;
        var status = e switch
        {
            AbpAuthorizationException => context.HttpContext.User.Identity?.IsAuthenticated == true ? 403 : 401,
            IUserFriendlyException or IBusinessException => 403,
            EntityNotFoundException => 404,
            _ => 500
        };
        if (status == 500)
            context.HttpContext.RequestServices.GetRequiredService<ILogger<AbpExceptionFilter>>().LogException(e);
        // This stub sends each exception's own message, while ABP by default replaces the message
        // of an exception that is not user friendly with a generic internal-error text.
        context.Result = Error(status, (e as IHasErrorCode)?.Code, e.Message);
        context.ExceptionHandled = true;
    }

    public static ObjectResult Error(int status, string code, string message) =>
        new(new { error = new { code, message } }) { StatusCode = status };
}
