// Stand-in for Hd.AbpExtensions: error descriptions and the user-friendly exception built from one.
using Volo.Abp;

namespace Hd.AbpExtensions.ErrorCodes;

public class ErrorDescription
{
    public string Code { get; set; }
    public string Description { get; set; }
}

public class JalrizoUserFriendlyException(ErrorDescription error) : UserFriendlyException(error.Description, error.Code);
