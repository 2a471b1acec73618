/*
 * Page scaling choices for PrintConfiguration; FIT is 0, so it is the unset default.
 */
namespace RenvaVik.Common.Models
{
    public enum PageScaleType
    {
        FIT,
        REDUCE,
        NONE
    }
}
