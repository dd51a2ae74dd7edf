/*
 * Decides resource-based authorization for four operations on an event item: merge, ignore, handle
 * and reply. HandleRequirementAsync compares the requirement's Name with the static requirements
 * in EventItemOperations and runs only the matching private check; a true result succeeds the
 * requirement, and anything else fails the context. Merge, ignore and handle each need a named
 * permission plus membership in the item's duty or dispatch organization unit. Reply needs no
 * permission name and instead looks at copied users, the dispatch unit and the item's linked
 * units. Every check first resolves the caller's organization units through the user service.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Volo.Abp;
using Volo.Abp.Authorization.Permissions;

namespace Jalrizo.Esc.Eventing
{
    public class EventItemAuthorizationHandler : AuthorizationHandler<OperationAuthorizationRequirement, EventItem>
    {
        private readonly IPermissionChecker _permissionChecker;

        private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitLookupAppService;

        private readonly IHdUserAppService _hdUserAppService;

        /// <summary>
        /// Used only by the reply check, to load the item's CopyToUsers and OrganizationUnits
        /// collections before they are read.
        /// </summary>
        private readonly IEventItemRepository _eventItemRepository;

        public EventItemAuthorizationHandler(IHdUserAppService hdUserAppService, 
            IHdOrganizationUnitLookupAppService hdOrganizationUnitLookupAppService,
            IEventItemRepository eventItemRepository, IPermissionChecker permissionChecker)
        {
            this._hdUserAppService = hdUserAppService;
            this._hdOrganizationUnitLookupAppService = hdOrganizationUnitLookupAppService;
            this._permissionChecker = permissionChecker;
            this._eventItemRepository = eventItemRepository;
        }

        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context,
            OperationAuthorizationRequirement requirement,
            EventItem resource)
        {
            // Names are compared as strings, so any requirement whose Name equals "Merge" takes
            // this branch, not just the static instance. The check runs only when the name
            // matches, and each branch returns as soon as it succeeds.
            if (requirement.Name == EventItemOperations.Merge.Name && await HasMergeEventPermissions(context, resource))
            {
                context.Succeed(requirement);
                return;
            }

            if (requirement.Name == EventItemOperations.Ignore.Name && await HasIgnoreEventPermissions(context, resource))
            {
                context.Succeed(requirement);
                return;
            }

            if (requirement.Name == EventItemOperations.Handle.Name && await HasHandleEventPermissions(context, resource))
            {
                context.Succeed(requirement);
                return;
            }

            if (requirement.Name == EventItemOperations.Reply.Name && await HasReplyEventPermissions(context, resource))
            {
                context.Succeed(requirement);
                return;
            }

            // Reached when no name matched or the matching check returned false. Fail marks the
            // whole context as failed, so this authorization cannot succeed even if another
            // handler calls Succeed.
            context.Fail();
        }

        /// <summary>
        /// 判定是否有合并事件的权限和满足条件
        /// </summary>
        /// <param name="context"></param>
        /// <param name="resource"></param>
        /// <returns></returns>
        private async Task<bool> HasMergeEventPermissions(AuthorizationHandlerContext context, EventItem resource)
        {
            // When the identity carries no user id, a new random Guid is used, so the unit lookup
            // runs for an id that is not the caller's.
            var userId = context.User.Identity.FindUserId() ?? Guid.NewGuid();
            var organizationUnits = await this._hdUserAppService.GetOrganizationUnitsAsync(userId, false);

            // The units are fetched before the permission check, so the lookup runs even when the
            // permission is denied. Worked example: a caller in units {A, B} and an item with duty
            // unit A and dispatch unit C gives true, because A matches.
            if (await this._permissionChecker.IsGrantedAsync(context.User, "Esc.EventItem.Merge") == true)
            { 
                if (organizationUnits.Select(x => x.Id).Contains(resource.DutyOrganizationUnitId) 
                    || organizationUnits.Select(x => x.Id).Contains(resource.DispatchOrganizationUnitId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 判定是否有忽略事件的权限和满足条件
        /// </summary>
        /// <param name="context"></param>
        /// <param name="resource"></param>
        /// <returns></returns>
        private async Task<bool> HasIgnoreEventPermissions(AuthorizationHandlerContext context, EventItem resource)
        {
            var userId = context.User.Identity.FindUserId() ?? Guid.NewGuid();
            var organizationUnits = await this._hdUserAppService.GetOrganizationUnitsAsync(userId, false);

            // Same rule as merge, but gated on the "Esc.EventItem.Ignore" permission.
            if (await this._permissionChecker.IsGrantedAsync(context.User, "Esc.EventItem.Ignore") == true)
            {
                if (organizationUnits.Select(x => x.Id).Contains(resource.DutyOrganizationUnitId) 
                    || organizationUnits.Select(x => x.Id).Contains(resource.DispatchOrganizationUnitId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 判定是否有回复事件的权限和满足条件
        /// </summary>
        /// <param name="context"></param>
        /// <param name="resource"></param>
        /// <returns></returns>
        private async Task<bool> HasReplyEventPermissions(AuthorizationHandlerContext context, EventItem resource)
        {

            // Both collections are loaded before they are read below, so CopyToUsers and
            // OrganizationUnits hold the item's actual entries when Any and Select run.
            await this._eventItemRepository.EnsureCollectionLoadedAsync(resource, x => x.CopyToUsers);
            await this._eventItemRepository.EnsureCollectionLoadedAsync(resource, x => x.OrganizationUnits);

            var userId = context.User.Identity.FindUserId() ?? Guid.NewGuid();
            // Any one of three conditions passes: the caller is a copied user, the caller belongs
            // to the dispatch unit, or the caller shares at least one unit with the item's linked
            // OrganizationUnits. The duty unit is not consulted here.
            var organizationUnits = await this._hdUserAppService.GetOrganizationUnitsAsync(userId, false);

            // 抄送的用户是可以回复的。
            if (resource.CopyToUsers.Any(x => x.UserId == userId)
                || organizationUnits.Select(x => x.Id).Contains(resource.DispatchOrganizationUnitId)
                || organizationUnits.Select(x => x.Id).Intersect(resource.OrganizationUnits.Select(x => x.OrganizationUnitId)) .Any())
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// 判定是否有处理事件的权限和满足条件
        /// </summary>
        /// <param name="context"></param>
        /// <param name="resource"></param>
        /// <returns></returns>
        private async Task<bool> HasHandleEventPermissions(AuthorizationHandlerContext context, EventItem resource)
        {
            var userId = context.User.Identity.FindUserId() ?? Guid.NewGuid();
            var organizationUnits = await this._hdUserAppService.GetOrganizationUnitsAsync(userId, false);

            // Same membership rule as merge, but gated on the "Esc.EventItem.Handle" permission.
            if (await this._permissionChecker.IsGrantedAsync(context.User, "Esc.EventItem.Handle") == true)
            {
                if (organizationUnits.Select(x => x.Id).Contains(resource.DutyOrganizationUnitId) 
                    || organizationUnits.Select(x => x.Id).Contains(resource.DispatchOrganizationUnitId))
                {
                    return true;
                }
            }

            // A failing handle check throws instead of returning false, so context.Fail is never
            // reached for Handle. The exception and its message propagate to whoever invoked
            // authorization.
            throw new UserFriendlyException("用户不在此单子的“责任部门”或“调度部门”组织机构");
        }
    }
}
