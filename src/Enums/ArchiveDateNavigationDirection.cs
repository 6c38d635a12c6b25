/*
 * Direction for stepping between archive dates, with None meaning no move.
 */
namespace MobileClientV2.Enums
{
    public enum ArchiveDateNavigationDirection
    {
        None,
        Previous,
        Next
    }
}
