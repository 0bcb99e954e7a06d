namespace TORTELIO.Storage.Server.Contracts.V2.Companies
{
    /// <summary>
    /// Тип эксперта.
    /// </summary>
    public enum EmployeeType
    {
    }
}
