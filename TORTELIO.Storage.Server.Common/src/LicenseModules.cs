/*
 * Values are distinct powers of two, so they can be OR-ed together.
 */
namespace TORTELIO.Storage.Server.Common
{
    public enum LicenseModules
    {
        Disk = 1,

        Admin = 2,

        Calendar = 4,

        Email = 8
    }
}
