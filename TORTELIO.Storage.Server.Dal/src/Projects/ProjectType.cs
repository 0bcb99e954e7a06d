namespace TORTELIO.Storage.Server.Dal.Projects
{
    /// <summary>
    /// В данном случае enum - т.к. workflow фиксированные и владелец их не создает, типы рабочих процессов в рамках
    /// нашей архитектуры - это enum
    /// </summary>
    public enum ProjectType
    {
        Main = 0,
        User = 1,
        ForeignMain = 2
    }
}
