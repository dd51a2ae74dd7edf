// Stand-in for Volo.Abp.Localization: strings of a resource class from its embedded JSON file.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Localization;

namespace Volo.Abp.Localization;

public class JsonStringLocalizerFactory : IStringLocalizerFactory
{
    private readonly ConcurrentDictionary<Type, IStringLocalizer> _localizers = new();

    // Each resource's file is read once; the factory is a singleton.
    public IStringLocalizer Create(Type resourceSource) => _localizers.GetOrAdd(resourceSource, Load);

    /// <summary>
    /// The culture is ignored: only the first embedded file ending in .&lt;ResourceName&gt;.json is
    /// read, while ABP reads one file per culture from its virtual file system.
    /// </summary>
    private static IStringLocalizer Load(Type resourceSource)
    {
        var assembly = resourceSource.Assembly;
        var name = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith($".{resourceSource.Name}.json"));
        var texts = new Dictionary<string, string>();
        if (name != null)
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var document = JsonDocument.Parse(stream);
            foreach (var text in document.RootElement.GetProperty("texts").EnumerateObject())
            {
                texts[text.Name] = text.Value.GetString();
            }
        }

        return new JsonStringLocalizer(texts);
    }

    public IStringLocalizer Create(string baseName, string location) => new JsonStringLocalizer(new Dictionary<string, string>());
}

public class JsonStringLocalizer(Dictionary<string, string> texts) : IStringLocalizer
{
    public LocalizedString this[string name] =>
        texts.TryGetValue(name, out var value) ? new LocalizedString(name, value) : new LocalizedString(name, name, resourceNotFound: true);

    public LocalizedString this[string name, params object[] arguments] => new(name, string.Format(this[name].Value, arguments));

    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => texts.Select(x => new LocalizedString(x.Key, x.Value));
}
