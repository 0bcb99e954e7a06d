using System;
using TORTELIO.Storage.Server.Contracts.Chat;

namespace TORTELIO.Storage.Server.Contracts.V2.Calls
{
    /// <summary>
    ///  Информация о действии в звонке
    /// </summary>
    public class ChatCallActionEntity
    {
        /// <summary>
        /// Результат завершения вызовы из чата.
        /// </summary>
        public string ChatCallId { get; set; }

        /// <summary>
        /// Id группы чата.
        /// </summary>
        public string GroupUid { get; set; }

        /// <summary>
        /// Уникальный id конференции из Janus.
        /// </summary>
        public string CallUid { get; set; }

        /// <summary>
        /// Субъект, выполнивший действие..
        /// </summary>
        public long SubjectId { get; set; }

        /// <summary>
        /// Тип действия.
        /// </summary>
        public ActionType ActionType { get; set; }

        /// <summary>
        /// Объект действия, если такой есть.
        /// </summary>
        public long ObjectId { get; set; }

        /// <summary>
        /// Время действия.
        /// </summary>
        public DateTime Time { get; set; }
    }
}
