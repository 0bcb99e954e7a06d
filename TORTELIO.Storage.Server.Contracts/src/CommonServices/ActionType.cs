/*
 * Create and Update alias Add and Modify, so they compare equal to them.
 */
namespace TORTELIO.Storage.Server.Contracts.CommonServices
{
    public enum ActionType
    {
        Add = 0,
        Modify = 1,
        Delete = 2,

        Create = Add,
        Update = Modify
    }
}
