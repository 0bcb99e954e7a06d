/*
 * Extent of participation; None is 0 under default enum numbering.
 */
namespace TORTELIO.Storage.Server.Dal.Events.Entities
{
    public enum VisitType
    {
        None,
        Partial,
        VisitAll
    }
}
