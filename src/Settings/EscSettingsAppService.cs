/*
 * Reads and writes the Esc module's tenant-scoped settings through ABP's ISettingManager and
 * groups them into DTOs by area: general event handling, standard work, event app, SOP work and
 * event timeouts. Every read uses GetOrNullForCurrentTenantAsync and every write uses
 * SetForCurrentTenantAsync, so values belong to the tenant of the current context. Timeout
 * settings are stored as one JSON array under "Esc.TimeOutSettings". They are edited by
 * deserializing the whole list, changing it in memory and writing it back. Getters carry no
 * permission attribute, while each update or delete requires EscPermissions.SettingManagement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrizo.Esc.Settings.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Json;
using Volo.Abp.Settings;
using Volo.Abp.SettingManagement;

namespace Jalrizo.Esc.Settings;



public class EscSettingsAppService : EscAppService, IEscSettingsAppService
{
    protected ISettingManager SettingManager { get; }
    /// <summary>
    /// Used only to convert the timeout list to and from its JSON form.
    /// </summary>
    private readonly IJsonSerializer _jsonSerializer;

    public EscSettingsAppService(
        ISettingManager settingManager, IJsonSerializer jsonSerializer)
    {
        SettingManager = settingManager;
        _jsonSerializer = jsonSerializer;
    }

    public async Task<EscSettingsDto> GetAsync()
    {
        // Values come back as stored strings, or null when unset. IgnoreSameTitleWithMinutes is
        // the only converted field: an unset value becomes "0" and then 0, and a non-numeric
        // stored value makes Convert.ToInt32 throw. EventItemSettingsBackgroundJob reads its rules
        // from this method, which has no permission attribute.
        return new EscSettingsDto
        {
            SeverityAutoPushEventItems = await SettingManager.GetOrNullForCurrentTenantAsync(EscSettings.SeverityGroup.AutoPushEventItems),
            SeverityOrganizationUnitVisible =
                await SettingManager.GetOrNullForCurrentTenantAsync(EscSettings.SeverityGroup.OrganizationUnitVisible),
            AutoPushAfterPushStateChange = await SettingManager.GetOrNullForCurrentTenantAsync(EscSettings
                .AutoPushGroup.AfterPushStateChange),
            AuthMergeFieldConsistent = await SettingManager.GetOrNullForCurrentTenantAsync(EscSettings.AuthMergeGroup
                .FieldConsistent),
            AutoIgnoreNoSeverity = await SettingManager.GetOrNullForCurrentTenantAsync(EscSettings.AutoIgnoreGroup
                .NoSeverity),
            AutoIgnoreNoSeverityOrNormalSeverity =
                await SettingManager.GetOrNullForCurrentTenantAsync(EscSettings.AutoIgnoreGroup
                    .NoSeverityOrNormalSeverity),
            IgnoreSameTitleWithMinutes =
                Convert.ToInt32(await SettingManager.GetOrNullForCurrentTenantAsync(EscSettings.AutoIgnore.IgnoreSameTitleWithMinutes)??"0"),
            SourceSeverityDisposalSuggestions = await SettingManager.GetOrNullForCurrentTenantAsync(
                EscSettings.SeverityGroup.SourceSeverityDisposalSuggestions),
            EventItemCloseConditions=await SettingManager.GetOrNullForCurrentTenantAsync(
                "Esc.EventItemCloseConditions.CloseConditions"),
            EventItemCloseAuditWorkflowKey = await SettingManager.GetOrNullForCurrentTenantAsync(
                "Esc.EventItemCloseConditions.AuditWorkflowKey")
        };
    }

    [Authorize(EscPermissions.SettingManagement)]
    public async Task UpdateAsync(UpdateEscSettingsDto input)
    {
        // Every field of the input is written, so each call overwrites all ten settings with
        // whatever the DTO carries, not just the fields a client changed.
        await SettingManager.SetForCurrentTenantAsync(
            EscSettings.SeverityGroup.AutoPushEventItems, input.SeverityAutoPushEventItems);
        await SettingManager.SetForCurrentTenantAsync(
            EscSettings.SeverityGroup.OrganizationUnitVisible, input.SeverityOrganizationUnitVisible);
        await SettingManager.SetForCurrentTenantAsync(
            EscSettings.AuthMergeGroup.FieldConsistent, input.AuthMergeFieldConsistent);
        await SettingManager.SetForCurrentTenantAsync(
            EscSettings.AutoIgnoreGroup.NoSeverity, input.AutoIgnoreNoSeverity);
        await SettingManager.SetForCurrentTenantAsync(
            EscSettings.AutoIgnoreGroup.NoSeverityOrNormalSeverity, input.AutoIgnoreNoSeverityOrNormalSeverity);
        await SettingManager.SetForCurrentTenantAsync(EscSettings.AutoPushGroup.AfterPushStateChange,
            input.AutoPushAfterPushStateChange);
        // The int is stored as text, for example 30 becomes "30", and GetAsync converts it back.
        await SettingManager.SetForCurrentTenantAsync(
            EscSettings.AutoIgnore.IgnoreSameTitleWithMinutes, input.IgnoreSameTitleWithMinutes.ToString());
        await SettingManager.SetForCurrentTenantAsync(
            EscSettings.SeverityGroup.SourceSeverityDisposalSuggestions, input.SourceSeverityDisposalSuggestions);
        // These two keys are literal strings and must match the ones read in GetAsync exactly.
        await SettingManager.SetForCurrentTenantAsync(
            "Esc.EventItemCloseConditions.CloseConditions", input.EventItemCloseConditions);
        await SettingManager.SetForCurrentTenantAsync(
            "Esc.EventItemCloseConditions.AuditWorkflowKey", input.EventItemCloseAuditWorkflowKey);
    }

    public async Task<StandardWorkSettingsDto> GetStandardWorkSettingsAsync()
    {
        // The standard-work group holds three independent strings, returned unparsed.
        return new StandardWorkSettingsDto
        {
            Severities = await SettingManager.GetOrNullForCurrentTenantAsync(EscSettings.StandardWorkGroup.Severities),
            Template = await SettingManager.GetOrNullForCurrentTenantAsync(EscSettings.StandardWorkGroup.Template),
            EventSource = await SettingManager.GetOrNullForCurrentTenantAsync(EscSettings.StandardWorkGroup.EventSource),
        };
    }

    [Authorize(EscPermissions.SettingManagement)]
    public async Task UpdateStandardWorkSettingsAsync(UpdateStandardWorkSettingsDto input)
    {
        // Like UpdateAsync, this writes all three values unconditionally.
        await SettingManager.SetForCurrentTenantAsync(
            EscSettings.StandardWorkGroup.Severities, input.Severities);
        await SettingManager.SetForCurrentTenantAsync(
            EscSettings.StandardWorkGroup.Template, input.Template);
        await SettingManager.SetForCurrentTenantAsync(
            EscSettings.StandardWorkGroup.EventSource, input.EventSource);
    }

    public async Task<EventAppDto> GetEventAppSettingsAsync()
    {
        // The key "Esc.EventApp.EventSource" is shared with UpdateEventAppSettingsAsync below and
        // must stay identical in both.
        return new EventAppDto
        {
            EventSource = await SettingManager.GetOrNullForCurrentTenantAsync("Esc.EventApp.EventSource")
        };
    }

    [Authorize(EscPermissions.SettingManagement)]
    public async Task UpdateEventAppSettingsAsync(EventAppDto input)
    {
        await SettingManager.SetForCurrentTenantAsync("Esc.EventApp.EventSource", input.EventSource);
    }

    public async Task<SopWorkSettingsDto> GetSopWorkSettingsAsync()
    {
        return new SopWorkSettingsDto()
        {
            Template = await SettingManager.GetOrNullForCurrentTenantAsync(EscSettings.SopWorkGroup.Template),
            EventSource = await SettingManager.GetOrNullForCurrentTenantAsync(EscSettings.SopWorkGroup.EventSource),
        };
    }

    [Authorize(EscPermissions.SettingManagement)]
    public async Task UpdateSopWorkSettingsAsync(UpdateSopWorkSettingsDto input)
    {
        // Template and EventSource are written one after the other as two separate setting writes.
        await SettingManager.SetForCurrentTenantAsync(EscSettings.SopWorkGroup.Template, input.Template);
        await SettingManager.SetForCurrentTenantAsync(EscSettings.SopWorkGroup.EventSource, input.EventSource);
    }

    /// <summary>
    /// Returns the first stored entry whose BusinessType equals the argument using ordinal string
    /// equality. It returns null when the setting is empty or nothing matches. For example, with
    /// stored entries A and B, asking for "B" returns the second one.
    /// </summary>
    public async Task<EventTimeOutSettingsDto> GetEventTimeOutSettingAsync(string businessType)
    {
        var settingString =
            await SettingManager.GetOrNullForCurrentTenantAsync("Esc.TimeOutSettings");
        var settings = new List<EventTimeOutSettingsDto>();
        // An unset, empty or whitespace-only value is treated as an empty list instead of being
        // passed to the deserializer.
        if (!string.IsNullOrWhiteSpace(settingString))
        {
            settings = _jsonSerializer.Deserialize<List<EventTimeOutSettingsDto>>(settingString);
        }
       
        return settings.FirstOrDefault(x => x.BusinessType == businessType);
    }

    [Authorize(EscPermissions.SettingManagement)]
    public async Task UpdateEventTimeOutSettingAsync(EventTimeOutSettingsDto input)
    {
        var settingString =
            await SettingManager.GetOrNullForCurrentTenantAsync("Esc.TimeOutSettings");
        var jsonSettings = new List<EventTimeOutSettingsDto>();
        if (!string.IsNullOrWhiteSpace(settingString))
        {
            jsonSettings = _jsonSerializer.Deserialize<List<EventTimeOutSettingsDto>>(settingString);
        }

        // The removal followed by the append acts as an upsert, so at most one entry per
        // BusinessType remains. The updated entry moves to the end: for example, [A, B] updated
        // with A gives [B, A'].
        jsonSettings.RemoveAll(x => x.BusinessType == input.BusinessType);
        jsonSettings.Add(input);

        // The whole list is serialized and written back as a single value.
        await SettingManager.SetForCurrentTenantAsync("Esc.TimeOutSettings",
            _jsonSerializer.Serialize(jsonSettings));
    }

    [Authorize(EscPermissions.SettingManagement)]
    public async Task DeleteEventTimeOutSettingAsync(string businessType)
    {
        var settingString =
            await SettingManager.GetOrNullForCurrentTenantAsync("Esc.TimeOutSettings");
        var settings = new List<EventTimeOutSettingsDto>();
        if (!string.IsNullOrWhiteSpace(settingString))
        {
            settings = _jsonSerializer.Deserialize<List<EventTimeOutSettingsDto>>(settingString);
        }

        // The list is written back even when no entry matched. If the setting was empty before,
        // the stored value becomes an empty JSON array.
        settings.RemoveAll(x => x.BusinessType == businessType);
        await SettingManager.SetForCurrentTenantAsync("Esc.TimeOutSettings",
            _jsonSerializer.Serialize(settings));
    }


    /// <summary>
    /// Returns the full list, or an empty list when the setting is unset.
    /// </summary>
    public async Task<List<EventTimeOutSettingsDto>> GetEventTimeOutSettingsAsync()
    {
        var settingsString =
            await SettingManager.GetOrNullForCurrentTenantAsync("Esc.TimeOutSettings");
        var settings = new List<EventTimeOutSettingsDto>();
        if (!string.IsNullOrWhiteSpace(settingsString))
        {
            settings = _jsonSerializer.Deserialize<List<EventTimeOutSettingsDto>>(settingsString);
        }

        return settings;
    }

    [Authorize(EscPermissions.SettingManagement)]
    public async Task UpdateEventTimeOutSettingsAsync(List<EventTimeOutSettingsDto> input)
    {
        // Replaces the stored array with the input exactly as given. No entries are merged or
        // deduplicated by BusinessType, so a duplicate type would make GetEventTimeOutSettingAsync
        // return the first one.
        await SettingManager.SetForCurrentTenantAsync("Esc.TimeOutSettings",
            _jsonSerializer.Serialize(input));
    }
}
