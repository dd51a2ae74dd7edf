/*
 * Lets the current user manage their own subscription labels: create, rename, delete and list them
 * a page at a time. Each label stores its owner's user id and the current tenant. Rename and
 * delete compare that owner with the caller and throw AbpAuthorizationException on a mismatch.
 * Listing filters by the caller's id. Creating, deleting and editing each also require a named
 * permission on top of the class-level [Authorize].
 */
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Jalrizo.Esc;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Jalrizo.Esc.Eventing
{
    [Authorize]
    public class EventItemSubscribeAppService : EscAppService, IEventItemSubscribeAppService
    {
        private readonly IEventItemSubscribeLabelRepository _eventItemSubscribeLabelRepository;

        public EventItemSubscribeAppService(IEventItemSubscribeLabelRepository eventItemSubscribeLabelRepository)
        {
            _eventItemSubscribeLabelRepository = eventItemSubscribeLabelRepository;
        }

        /// <summary>
        /// 添加关注标签，不可重复
        /// </summary>
        /// <param name="labelName">标签名称</param>
        /// <returns></returns>
        [Authorize("Esc.EventItemSubscribe.Creation")]
        public async Task<EventItemSubscribeLabelDto> CreateAsync(string labelName)
        {
            // The id comes from GuidGenerator and the owner from CurrentUser.GetId(), which throws
            // when the current user has no id.
            var m = new EventItemSubscribeLabel(GuidGenerator.Create(),
                  labelName,
                  CurrentUser.GetId(),
                  CurrentTenant.Id);

            m = await _eventItemSubscribeLabelRepository.InsertAsync(m);
            return Map(m);
        }

        /// <summary>
        /// 删除关注
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Authorize("Esc.EventItemSubscribe.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            // FindAsync returns null for a missing label. In that case the ownership check is
            // skipped and DeleteAsync is still called with the id.
            var m = await _eventItemSubscribeLabelRepository.FindAsync(id);
            if (m != null && m.UserId != CurrentUser.GetId())
            {
                throw new AbpAuthorizationException();
            }
            await _eventItemSubscribeLabelRepository.DeleteAsync(id);
        }

        /// <summary>
        /// 编辑关注
        /// </summary>
        /// <param name="id"></param>
        /// <param name="labelName">标签名称</param>
        /// <returns></returns>
        [Authorize("Esc.EventItemSubscribe.Edit")]
        public async Task<EventItemSubscribeLabelDto> UpdateAsync(Guid id, string labelName)
        {
            // Unlike delete, GetAsync throws when the label does not exist, before the ownership
            // check runs.
            var m = await _eventItemSubscribeLabelRepository.GetAsync(id);
            if (m.UserId != CurrentUser.GetId())
            {
                throw new AbpAuthorizationException();
            }
            m.SetLabelName(labelName);
            m = await _eventItemSubscribeLabelRepository.UpdateAsync(m);
            return Map(m);
        }

        /// <summary>
        /// 获取当前登录人订阅列表
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<EventItemSubscribeLabelDto>> GetListAsync(GetSubscribeInput input)
        {
            // The page and the count are queried separately, both filtered by the caller's id, so
            // the count covers all of the caller's labels.
            var models = await _eventItemSubscribeLabelRepository.GetPagedListAsync(
                CurrentUser.Id.Value,
                 input.SkipCount,
                 input.MaxResultCount);
            var count = await _eventItemSubscribeLabelRepository.GetCountAsync(CurrentUser.Id.Value);
            return new PagedResultDto<EventItemSubscribeLabelDto>(count, models.Select(t => Map(t)).ToList());
        }

        /// <summary>
        /// The single mapping point, used by create, update and list.
        /// </summary>
        private EventItemSubscribeLabelDto Map(EventItemSubscribeLabel model)
        {
            return ObjectMapper.Map<EventItemSubscribeLabel, EventItemSubscribeLabelDto>(model);
        }
    }
}
