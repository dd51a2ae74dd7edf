// Stand-in for Volo.Abp.AspNetCore.Mvc: ABP's auto API controller routes and bindings (api/app/<service>/<action>).
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Volo.Abp.Application.Services;

namespace Volo.Abp.AspNetCore.Mvc;

public class AbpServiceConvention(HashSet<Type> served) : IApplicationModelConvention
{
    static readonly (string Prefix, string Verb)[] Verbs =
    [
        ("Get", "GET"), ("Find", "GET"), ("Is", "GET"),
        ("Create", "POST"), ("Add", "POST"), ("Update", "PUT"), ("Set", "PUT"), ("Delete", "DELETE"), ("Remove", "DELETE")
    ];

    public void Apply(ApplicationModel application)
    {
        foreach (var controller in application.Controllers.Where(c => served.Contains(c.ControllerType)))
        {
            var service = Kebab(controller.ControllerType.Name.RemovePostFix("AppService"));
            controller.ControllerName = service;
            foreach (var action in controller.Actions.ToList())
            {
                var declaring = action.ActionMethod.DeclaringType;
                if (declaring == typeof(ApplicationService) || !declaring!.IsSubclassOf(typeof(ApplicationService)))
                {
                    controller.Actions.Remove(action);
                    continue;
                }
                var name = action.ActionMethod.Name.RemovePostFix("Async");
                var (prefix, verb) = Verbs.FirstOrDefault(v => name.StartsWith(v.Prefix) && (name.Length == v.Prefix.Length || char.IsUpper(name[v.Prefix.Length])));
                verb ??= "POST";
                var hasId = action.Parameters.Any(IsRouteId);
                // This stub turns GetList into a list segment (GetListAsync gives
                // api/app/<service>/list), while ABP maps GetList and GetAll to the bare service
                // route with no action segment.
                var template = string.Join("/", new[] { "api/app", service, hasId ? "{id}" : null, Kebab(name[(prefix?.Length ?? 0)..]) }
                    .Where(s => !string.IsNullOrEmpty(s)));
                action.Selectors.Clear();
                var selector = new SelectorModel
                {
                    AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(template)),
                    ActionConstraints = { new HttpMethodActionConstraint([verb]) },
                    EndpointMetadata = { new HttpMethodMetadata([verb]) }
                };
                // The endpoint's metadata carries the method's attributes ([Authorize] among them).
                foreach (var attribute in action.Attributes)
                    selector.EndpointMetadata.Add(attribute);
                action.Selectors.Add(selector);
                foreach (var p in action.Parameters)
                    p.BindingInfo = new BindingInfo
                    {
                        BindingSource = IsRouteId(p) ? BindingSource.Path
                            : IsSimple(p.ParameterType) || verb is "GET" or "DELETE" ? BindingSource.Query : BindingSource.Body
                    };
            }
        }
    }

    static bool IsRouteId(ParameterModel p) => p.ParameterName == "id" && p.ParameterType == typeof(Guid);

    static bool IsSimple(Type t)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(Guid)
               || t == typeof(DateTime) || t == typeof(DateTimeOffset) || t == typeof(TimeSpan);
    }

    static string Kebab(string s) => Regex.Replace(s, "(?<!^)([A-Z])", "-$1").ToLowerInvariant();
}
