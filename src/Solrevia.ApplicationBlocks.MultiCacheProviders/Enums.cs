using System.Runtime.Serialization;

namespace Solrevia.ApplicationBlocks.MultiCacheProviders
{
    /// <summary>
    /// Values start at 1, so a default of 0 names no member.
    /// </summary>
    public enum VaryByParamsType
    {
        [EnumMember] None = 1,  // no param is considered part of cached key
        [EnumMember] All = 2,   // all params is considered part of cached key
        [EnumMember] Annotated = 3      // user chooses params to be part of cached key
    }
}
