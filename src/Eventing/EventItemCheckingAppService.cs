/*
 * Answers whether a user is the handler of an event. A matching duty user wins outright; otherwise
 * the user must belong to the event's duty organization unit.
 */
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Microsoft.AspNetCore.Authorization;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.SettingManagement;

namespace Jalrizo.Esc.Eventing
{
    /// <summary>
    /// 工单检查
    /// </summary>
    [Authorize]
    public class EventItemCheckingAppService : EscAppService, IEventItemCheckingAppService
    {
        private readonly IEventItemManager _eventItemManager;

        private readonly IHdUserAppService _hdUserAppService;

        public EventItemCheckingAppService(IHdUserAppService hdUserAppService, IEventItemManager eventItemManager)
        {
            _hdUserAppService = hdUserAppService;
            _eventItemManager = eventItemManager;
        }

        /// <summary>
        /// 处理人检查
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="eventId"></param>
        /// <returns></returns>
        public async Task<bool> IsHandlerOfEventAsync(System.Guid userId, System.Guid eventId)
        {
            var ei = await _eventItemManager.FindByIdAsync(eventId, true);
            // A missing event yields false rather than an error.
            if (ei == null) return false;

            // A null DutyUserId skips the direct match and falls through to the unit check. A
            // non-matching DutyUserId also falls through, so unit membership can still grant
            // handler status.
            if (ei.DutyUserId != null)
            {
                if (ei.DutyUserId.Value == userId)
                {
                    return true;
                }
            }

            // Only the duty unit is compared here; the dispatch unit does not count for this
            // check.
            var userOrgs = await this._hdUserAppService.GetOrganizationUnitsAsync(userId, true);
            return userOrgs.Select(x => x.Id).Contains(ei.DutyOrganizationUnitId);
        }
        
    }
}
