/*
 * Flat snapshots of an event item and of one of its orders, holding only ids, scalars and lists of
 * strings or Guids, with no entity references. EventItemEto carries the full set, including
 * description, source, dispatch unit, labels, files and users. EventItemEntityEto keeps only
 * identity, status, severity, time and duty fields. EventItemOrderEto ties an order code, title
 * and status to an event id.
 */
namespace Jalrizo.Esc.Eventing.ETOs;

public class EventItemEto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string Code { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public EventStatus Status { get; set; }
    public int SeverityLevel { get; set; }
    public DateTime OccurTime { get; set; }
    public Guid EventSourceId { get; set; }
    public Guid DispatchOrganizationUnitId { get; set; }
    public Guid DutyOrganizationUnitId { get; set; }
    public Guid? DutyUserId { get; set; }
    public List<string> Labels { get; set; } = [];
    public List<string> FileTokens { get; set; } = [];
    public List<Guid> Users { get; set; } = [];
}

public class EventItemEntityEto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string Code { get; set; }
    public string Title { get; set; }
    public EventStatus Status { get; set; }
    public int SeverityLevel { get; set; }
    public DateTime OccurTime { get; set; }
    public Guid DutyOrganizationUnitId { get; set; }
    public Guid? DutyUserId { get; set; }
}

public class EventItemOrderEto
{
    public Guid EventItemId { get; set; }
    public string OrderCode { get; set; }
    public string OrderTitle { get; set; }
    public string Statu { get; set; }
}
