using System;

namespace TORTELIO.Storage.Server.Contracts.V2.Calls
{
    /// <summary>
    /// Информация о вызове
    /// </summary>
    public class CallEntity
    {
        /// <summary>
        /// Результат завершения вызовы из чата.
        /// </summary>
        public string ChatCallId { get; set; }

        /// <summary>
        /// Уникальный id конференции из Janus.
        /// </summary>
        public string CallUid { get; set; }

        /// <summary>
        /// Id группы чата.
        /// </summary>
        public string GroupUid { get; set; }

        /// <summary>
        /// Тип вызова
        /// </summary>
        public CallType CallType { get; set; }

        /// <summary>
        /// Создатель вызова.
        /// </summary>
        public long InitiatorId { get; set; }

        /// <summary>
        /// Время создания вызова.
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Дата и время завершения звонка, в случае, если он завершен.
        /// </summary>
        /// <remarks>
        /// На настоящий момент является опциональным для того, что бы обеспечить совместимость
        /// с CallActivesCleanup, но в будущем, при переходе на контроллер и каскадное удаление,
        /// требуется сделать поле обязательным.
        /// </remarks>
        public DateTime? Ended { get; set; }
    }
}
