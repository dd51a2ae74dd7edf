// Stand-in for Hd.AbpExtensions: shared enums.
namespace Hd.AbpExtensions.Enums;

public enum ContactType
{
    Phone = 0,
    Online = 1,
    Visit = 2,
    Other = 3
}
