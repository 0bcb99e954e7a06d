using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.V2.Companies
{
    /// <summary>
    /// API view of an expert. GeoId and LanguageSkills have no field in EmployeeEntity, so
    /// ToEmployeeEntity drops them and ToEmployee fills them with defaults. Gender is a free
    /// string, not an enum.
    /// </summary>
    public class Employee
    {
        /// <summary>
        /// Ид эксперта
        /// </summary>
        public long EmployeeId { get; set; }

        /// <summary>
        /// ФИО эксперта
        /// </summary>
        public string EmployeeName { get; set; }

        /// <summary>
        /// Ид чат-пользователя, связанного с экспертом
        /// </summary>
        public long? ChatUserId { get; set; }

        /// <summary>
        /// Должность эксперта
        /// </summary>
        public string Position { get; set; }

        /// <summary>
        /// Роль эксперта
        /// </summary>
        public string Role { get; set; }

        /// <summary>
        /// Тип эксперта
        /// </summary>
        public EmployeeType EmployeeType { get; set; }

        /// <summary>
        /// Статус эксперта. Активен или нет.
        /// Активные эксперты становятся доступны для работы.
        /// </summary>
        public EmployeeStatus EmployeeStatus { get; set; }

        /// <summary>
        /// Наличие средства передвижения
        /// true - личный транспорт.
        /// false - общественое перемешение.
        /// </summary>
        public bool Vehicle { get; set; }

        /// <summary>
        /// Идентификатор локации (поиск по местоположению).
        /// </summary>
        public long GeoId { get; set; }

        /// <summary>
        /// Опыт в годах.
        /// </summary>
        public int YearsOfExperience { get; set; }

        /// <summary>
        /// Пол.
        /// </summary>
        public string Gender { get; set; }

        /// <summary>
        /// Языки.
        /// </summary>
        public List<LanguageSkill> LanguageSkills { get; set; }
    }
}
