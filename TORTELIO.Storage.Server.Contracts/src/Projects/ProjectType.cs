namespace TORTELIO.Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Тип объекта проектов
    /// </summary>
    public enum ProjectType
    {
        /// <summary>
        /// Корневой проект пользователя
        /// </summary>
        Main = 0,
        /// <summary>
        /// Корневой проект доступный как новый для пользователя
        /// </summary>
        User = 1,
        /// <summary>
        /// Корневой проект доступный на просмотр пользователю
        /// </summary>
        ForeignMain = 2,
        /// <summary>
        /// Поддиректория
        /// </summary>
        SubProject = 4,
        /// <summary>
        /// Спринт
        /// </summary>
        Sprint = 8
    }
}
