/*
 * Defines the four named operation requirements that EventItemAuthorizationHandler matches by
 * Name, plus a small class holding a Title.
 */
using Microsoft.AspNetCore.Authorization.Infrastructure;

namespace Jalrizo.Esc.Eventing
{
    public class EventItemName
    {
        public string Title { get; set; }
    }

    /// <summary>
    /// 权限检查，配合 https://abp.io/blog/effective-claim-validation-in-asp-net-core
    /// </summary>
    public static class EventItemOperations
    {
        /// <summary>
        /// These are mutable public static fields. The handler compares Name strings, so changing a
        /// Name changes which check runs.
        /// </summary>
        public static OperationAuthorizationRequirement Handle = new OperationAuthorizationRequirement { Name = "Handle" };

        public static OperationAuthorizationRequirement Ignore = new OperationAuthorizationRequirement { Name = "Ignore" };

        public static OperationAuthorizationRequirement Merge = new OperationAuthorizationRequirement { Name = "Merge" };

        public static OperationAuthorizationRequirement Reply = new OperationAuthorizationRequirement { Name = "Reply" };
    }
}
