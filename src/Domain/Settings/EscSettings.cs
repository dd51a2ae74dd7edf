/*
 * A central list of setting names as string constants, grouped by feature in nested static
 * classes. Code reads settings by these values through ISettingManager, as EventItemCloseService
 * does with the two EventItemCloseConditions names. Changing a value therefore makes reads look up
 * a different setting.
 */
namespace Jalrizo.Esc.Settings;

public static class EscSettings
{
    public static class SeverityGroup
    {
        public const string AutoPushEventItems = "Esc.Severity.AutoPushEventItems";
        public const string OrganizationUnitVisible = "Esc.Severity.OrganizationUnitVisible";
        public const string SourceSeverityDisposalSuggestions = "Esc.Severity.SourceSeverityDisposalSuggestions";
    }

    public static class AutoPushGroup
    {
        public const string AfterPushStateChange = "Esc.AutoPush.AfterPushStateChange";
    }

    public static class AuthMergeGroup
    {
        public const string FieldConsistent = "Esc.AuthMerge.FieldConsistent";
    }

    public static class AutoIgnoreGroup
    {
        /// <summary>
        /// AutoIgnore and AutoIgnoreGroup share the Esc.AutoIgnore prefix, so names across both
        /// classes must stay distinct.
        /// </summary>
        public const string NoSeverity = "Esc.AutoIgnore.NoSeverity";
        public const string NoSeverityOrNormalSeverity = "Esc.AutoIgnore.NoSeverityOrNormalSeverity";
    }

    public static class AutoIgnore
    {
        public const string IgnoreSameTitleWithMinutes = "Esc.AutoIgnore.IgnoreSameTitleWithMinutes";
    }

    public static class StandardWorkGroup
    {
        public const string Severities = "Esc.StandardWork.Severities";
        public const string Template = "Esc.StandardWork.Template";
        public const string EventSource = "Esc.StandardWork.EventSource";
    }

    public static class SopWorkGroup
    {
        public const string Template = "Esc.SopWork.Template";
        public const string EventSource = "Esc.SopWork.EventSource";
    }

    public static class EventItemCloseConditions
    {
        /// <summary>
        /// Read as a comma-separated list of severity levels, compared with an item's SeverityLevel
        /// as text.
        /// </summary>
        public const string CloseConditions = "Esc.EventItemCloseConditions.CloseConditions";
        public const string AuditWorkflowKey = "Esc.EventItemCloseConditions.AuditWorkflowKey";
    }
}
