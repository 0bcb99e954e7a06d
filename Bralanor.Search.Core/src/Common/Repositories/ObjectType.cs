/*
 * Object categories numbered from 1: Geo, Org, Person, Other.
 */
namespace Bralanor.Search.Core.Common.Repositories
{
    public enum ObjectType
    {
        Geo = 1,
        Org,
        Person,
        Other
    }
}
