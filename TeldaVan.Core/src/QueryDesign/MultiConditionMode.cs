/*
 * How several conditions combine: all or any, matching or not.
 */
namespace TeldaVan.Core.QueryDesign
{
    public enum MultiConditionMode
    {
        AllMustMatch,
        AnyMustMatch,
        AllMustNotMatch,
        AnyMustNotMatch
    }
}
