/*
 * Hosts the event service over HTTP. The module pulls in the application, EF Core and ABP MVC
 * modules, makes BearerUserHandler the default authentication scheme, and creates the database
 * during module pre-initialization. On each request the handler turns the Authorization header
 * into a user principal. The [Authorize] controller then passes a posted handle record straight to
 * IEscOpenAppService.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using DataPipeline.Application.Contracts.Users;
using Jalrizo.Esc.EntityFrameworkCore;
using Jalrizo.Esc.Eventing;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Jalrizo.Esc;

[DependsOn(typeof(EscApplicationModule), typeof(EscEntityFrameworkCoreModule), typeof(AbpAspNetCoreMvcModule))]
public class EscHttpApiHostModule : AbpModule
{
    /// <summary>
    /// Passing the scheme name to AddAuthentication makes it the default, so [Authorize] endpoints
    /// authenticate and challenge with this handler without naming it.
    /// </summary>
    public override void ConfigureServices(ServiceConfigurationContext context) =>
        context.Services.AddAuthentication(BearerUserHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, BearerUserHandler>(BearerUserHandler.SchemeName, null);

    // Before any module starts its workers, so that they find the tables.
    public override void OnPreApplicationInitialization(ApplicationInitializationContext context)
    {
        // EscDbContext is resolved inside a scope that is disposed when the method returns.
        // EnsureCreated builds the schema from the model when the database does not exist, without
        // running migrations.
        using var scope = context.ServiceProvider.CreateScope();
        scope.ServiceProvider.GetRequiredService<EscDbContext>().Database.EnsureCreated();
    }
}

// Sign-in stand-in: "Authorization: Bearer <user id>" of a configured user.
public class BearerUserHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
    IHdUserAppService users) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Bearer";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        // Three conditions give NoResult rather than Fail: a header not starting with "Bearer ",
        // text after the prefix that Guid.TryParse rejects, or an id matching no user. A missing
        // header reads as empty text. For example, "Bearer abc" stops at the parse.
        if (!header.StartsWith(SchemeName + " ") || !Guid.TryParse(header[(SchemeName.Length + 1)..], out var id)
            || await users.FindByIdAsync(id) is not { } user)
            return AuthenticateResult.NoResult();
        // Name falls back to empty text because Claim rejects a null value. Giving the identity an
        // authentication type makes IsAuthenticated true.
        var identity = new ClaimsIdentity(
        [
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()), new Claim(ClaimTypes.Name, user.UserName),
            new Claim(ClaimTypes.GivenName, user.Name ?? "")
        ], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
}

// EscOpenAppService is not served automatically; this is its one route.
[Authorize, Route("api/app/esc-open")]
public class EscOpenController(IEscOpenAppService service) : ControllerBase, ITransientDependency
{
    [HttpPost("event-handle-record")]
    public Task CreateEventHandleRecordAsync([FromBody] CreateEventHandleRecordDto input) => service.CreateEventHandleRecordAsync(input);
}
