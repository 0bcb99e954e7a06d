/*
 * Named task attribute declaring the kind of value it takes. Here ValueType resolves to this
 * namespace's enum rather than System.ValueType.
 */
using System;
namespace TORTELIO.Storage.Server.Dal.Projects
{
    /// <summary>
    /// Приватные атрибуты задач проектов
    /// </summary>
    public sealed class ProjectTaskAttribute
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public ValueType ValueType { get; set; }
    }

    public enum ValueType
    {
        String = 1,
        Number = 2,
        Boolean = 3
    }
}
