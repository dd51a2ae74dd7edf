// Stand-in for Volo.Abp.Ddd.Application.Contracts: the DTO bases.
namespace Volo.Abp.Application.Dtos;

public class ListResultDto<T>
{
    private IReadOnlyList<T> _items;

    public IReadOnlyList<T> Items
    {
        get => _items ??= new List<T>();
        set => _items = value;
    }

    public ListResultDto()
    {
    }

    public ListResultDto(IReadOnlyList<T> items)
    {
        Items = items;
    }
}

public class PagedResultDto<T> : ListResultDto<T>
{
    public long TotalCount { get; set; }

    public PagedResultDto()
    {
    }

    public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items)
    {
        TotalCount = totalCount;
    }
}

public class LimitedResultRequestDto
{
    /// <summary>
    /// No range check applies here, unlike ABP, which rejects values below 1 or above its maximum
    /// result count (1000 by default).
    /// </summary>
    public virtual int MaxResultCount { get; set; } = 10;
}

public class PagedResultRequestDto : LimitedResultRequestDto
{
    public virtual int SkipCount { get; set; }
}

public class PagedAndSortedResultRequestDto : PagedResultRequestDto
{
    public virtual string Sorting { get; set; }
}

public class EntityDto<TKey>
{
    public TKey Id { get; set; }
}

public class CreationAuditedEntityDto<TKey> : EntityDto<TKey>
{
    public DateTime CreationTime { get; set; }
    public Guid? CreatorId { get; set; }
}
