namespace TORTELIO.Storage.Server.Contracts.V2.Companies
{
    /// <summary>
    /// Статус эксперта.
    /// </summary>
    public enum EmployeeStatus
    {
    }
}
