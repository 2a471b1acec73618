/*
 * Page range modes; ALL is 0, so it is the unset default.
 */
namespace RenvaVik.Common.Models
{
    public enum PrintRange
    {
        ALL,
        SELECTION,
        PAGES,
        CURRENT,
    }
}
