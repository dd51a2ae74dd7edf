// Stand-in for Hd.Replying: replies (entity, repository, DTOs and the reply service, not served over HTTP).
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace Hd.Replying.Replies;

public class Reply : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string BusinessType { get; set; }
    public Guid PostId { get; set; }
    public string Text { get; set; }
    public Guid? RepliedId { get; set; }
    public string Files { get; set; }
    public Guid UserId { get; set; }
    public string MessageType { get; set; }
    public string SysDesc { get; set; }

    protected Reply()
    {
    }

    public Reply(Guid id) : base(id)
    {
    }
}

public interface IReplyRepository : IRepository<Reply, Guid>;

public class EfCoreReplyRepository(IDbContextProvider<DbContext> dbContextProvider)
    : EfCoreRepository<Reply, Guid>(dbContextProvider), IReplyRepository;

public class CreateReplyInput
{
    public string BusinessType { get; set; }
    public Guid PostId { get; set; }
    public string Text { get; set; }
    public Guid? RepliedId { get; set; }
    public List<string> Files { get; set; }
    public Guid UserId { get; set; }
    public string MessageType { get; set; }
    public string SysDesc { get; set; }
    public Dictionary<string, string> ExtraProperties { get; set; }
}

public class GetRepliesInput : PagedResultRequestDto
{
    public Guid PostId { get; set; }
    public string BusinessType { get; set; }
    public string MessageType { get; set; }
}

public class ReplyDto : CreationAuditedEntityDto<Guid>
{
    public Guid PostId { get; set; }
    public string Text { get; set; }
    public List<string> Files { get; set; }
    public Guid UserId { get; set; }
    public string MessageType { get; set; }
    public string SysDesc { get; set; }
    public Dictionary<string, string> ExtraProperties { get; set; }
}

public interface IReplyAppService
{
    Task<ReplyDto> CreateAsync(CreateReplyInput input);
    Task<PagedResultDto<ReplyDto>> GetListAsync(GetRepliesInput input);
}

public class ReplyAppService(IReplyRepository repository, IGuidGenerator guidGenerator, ICurrentTenant currentTenant, IClock clock)
    : IReplyAppService, ITransientDependency
{
    public async Task<ReplyDto> CreateAsync(CreateReplyInput input)
    {
        var reply = new Reply(guidGenerator.Create())
        {
            TenantId = currentTenant.Id,
            BusinessType = input.BusinessType,
            PostId = input.PostId,
            Text = input.Text,
            RepliedId = input.RepliedId,
            Files = JsonSerializer.Serialize(input.Files ?? []),
            UserId = input.UserId,
            MessageType = input.MessageType,
            SysDesc = input.SysDesc,
            CreationTime = clock.Now
        };
        foreach (var (key, value) in input.ExtraProperties ?? new Dictionary<string, string>())
            reply.ExtraProperties[key] = value;
        return ToDto(await repository.InsertAsync(reply));
    }

    public async Task<PagedResultDto<ReplyDto>> GetListAsync(GetRepliesInput input)
    {
        var query = (await repository.GetQueryableAsync())
            .Where(x => x.PostId == input.PostId)
            .WhereIf(input.BusinessType != null, x => x.BusinessType == input.BusinessType)
            .WhereIf(input.MessageType != null, x => x.MessageType == input.MessageType);
        var items = await query.OrderByDescending(x => x.CreationTime).Skip(input.SkipCount).Take(input.MaxResultCount).ToListAsync();
        return new(await query.CountAsync(), items.Select(ToDto).ToList());
    }

    private static ReplyDto ToDto(Reply x) => new()
    {
        Id = x.Id,
        CreationTime = x.CreationTime,
        CreatorId = x.CreatorId,
        PostId = x.PostId,
        Text = x.Text,
        Files = JsonSerializer.Deserialize<List<string>>(x.Files ?? "[]"),
        UserId = x.UserId,
        MessageType = x.MessageType,
        SysDesc = x.SysDesc,
        ExtraProperties = x.ExtraProperties.ToDictionary(p => p.Key, p => p.Value?.ToString())
    };
}
