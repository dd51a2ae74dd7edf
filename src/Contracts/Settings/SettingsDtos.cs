/*
 * Settings groups as flat DTOs, with nearly all values held as strings. IgnoreSameTitleWithMinutes
 * and a timeout's minutes are the only integers. Each update DTO derives from its read DTO without
 * adding members, so reads and writes share one shape. EventAppDto serves both directions itself.
 */
namespace Jalrizo.Esc.Settings.Dtos;

public class EscSettingsDto
{
    public string SeverityAutoPushEventItems { get; set; }
    public string SeverityOrganizationUnitVisible { get; set; }
    public string AutoPushAfterPushStateChange { get; set; }
    public string AuthMergeFieldConsistent { get; set; }
    public string AutoIgnoreNoSeverity { get; set; }
    public string AutoIgnoreNoSeverityOrNormalSeverity { get; set; }
    public int IgnoreSameTitleWithMinutes { get; set; }
    public string SourceSeverityDisposalSuggestions { get; set; }
    public string EventItemCloseConditions { get; set; }
    public string EventItemCloseAuditWorkflowKey { get; set; }
}

public class UpdateEscSettingsDto : EscSettingsDto;

public class StandardWorkSettingsDto
{
    public string Severities { get; set; }
    public string Template { get; set; }
    public string EventSource { get; set; }
}

public class UpdateStandardWorkSettingsDto : StandardWorkSettingsDto;

public class EventAppDto
{
    public string EventSource { get; set; }
}

public class SopWorkSettingsDto
{
    public string Template { get; set; }
    public string EventSource { get; set; }
}

public class UpdateSopWorkSettingsDto : SopWorkSettingsDto;

public class EventTimeOutSettingsDto
{
    /// <summary>
    /// BusinessType is the key the settings service uses to get and delete a single timeout.
    /// </summary>
    public string BusinessType { get; set; }
    public int TimeOutMinutes { get; set; }
}
