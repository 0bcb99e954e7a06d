using System;
namespace TORTELIO.Storage.Server.Dal.Projects
{
    /// <summary>
    /// Общие типы задач для всех проектов
    /// </summary>
    public sealed class ProjectTemplate
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
    }
}
