/*
 * Kinds of geographic place; Unknown is zero and so the default value.
 */
namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public enum GeoType
    {
        Unknown = 0,
        City = 1,
        Country = 2,
        Region = 3,
        Other = 4,
        Department = 5,
        Destrict = 6,
        Street = 7
    }
}
