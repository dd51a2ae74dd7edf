// Stand-in for Hd.Coder: code generator (parameter values + yyyyMMddHHmmss + 4-digit running number; not served over HTTP).
using System.Globalization;
using Hd.Coder.Coding.Dtos;
using Volo.Abp.DependencyInjection;

namespace Hd.Coder.Coding;

public interface ICodeGeneratorAppService
{
    Task<string> GetNextCodeAsync(GetCodeRequestDto input);
}

public class CodeGeneratorAppService : ICodeGeneratorAppService, ISingletonDependency
{
    // The last issued time+number is kept in a file, so a restart never issues a smaller one.
    private static readonly string StateFile = Path.Combine(AppContext.BaseDirectory, "hd-coder-last.txt");
    private readonly Lock _lock = new();
    private long _last = File.Exists(StateFile) && long.TryParse(File.ReadAllText(StateFile), out var last) ? last : 0;

    public async Task<string> GetNextCodeAsync(GetCodeRequestDto input)
    {
        long next;
        lock (_lock)
        {
            next = _last = Math.Max(long.Parse(DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)) * 10000 + 1, _last + 1);
            File.WriteAllText(StateFile, next.ToString());
        }

        return string.Concat(input.Parameters?.Select(x => x.Value) ?? []) + next;
    }
}
