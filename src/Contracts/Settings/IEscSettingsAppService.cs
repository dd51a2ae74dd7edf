/*
 * Reads and writes grouped settings, each group as a get and update pair. Timeout settings are
 * keyed by a business type string. They can be read, written or deleted one at a time, or listed
 * and updated as a whole list.
 */
using Jalrizo.Esc.Settings.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrizo.Esc.Settings;

public interface IEscSettingsAppService : IApplicationService
{
    Task<EscSettingsDto> GetAsync();
    Task UpdateAsync(UpdateEscSettingsDto input);
    Task<StandardWorkSettingsDto> GetStandardWorkSettingsAsync();
    Task UpdateStandardWorkSettingsAsync(UpdateStandardWorkSettingsDto input);
    Task<EventAppDto> GetEventAppSettingsAsync();
    Task UpdateEventAppSettingsAsync(EventAppDto input);
    Task<SopWorkSettingsDto> GetSopWorkSettingsAsync();
    Task UpdateSopWorkSettingsAsync(UpdateSopWorkSettingsDto input);
    Task<EventTimeOutSettingsDto> GetEventTimeOutSettingAsync(string businessType);
    Task UpdateEventTimeOutSettingAsync(EventTimeOutSettingsDto input);
    Task DeleteEventTimeOutSettingAsync(string businessType);
    Task<List<EventTimeOutSettingsDto>> GetEventTimeOutSettingsAsync();
    Task UpdateEventTimeOutSettingsAsync(List<EventTimeOutSettingsDto> input);
}
