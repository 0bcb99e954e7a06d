namespace Bralanor.Search.Core.Indexes.Segments
{
    /// <summary>
    /// Направленный итератор по постингам: умеет перемещаться только вперёд (NextDoc, Advance).
    /// </summary>
    interface IPostings
    {
        /// <summary>
        /// Количество документов в постинге (использовать тот же тип int, что и Doc, во избежание касания).
        /// </summary>
        int DocumentFrequency { get; }

        /// <summary>
        /// Текущий локальный id документа (−1 до первого вызова NextDoc/Advance).
        /// </summary>
        int Doc { get; }

        /// <summary>
        /// Частота термина в текущем документе (количество вхождений).
        /// </summary>
        int Frequency { get; }

        /// <summary>
        /// Маска полей текущего документа (0 — не проиндексированы по полю).
        /// </summary>
        ulong FieldMask { get; }

        /// <summary>
        /// Перейти к следующему документу с id больше предыдущего.
        /// Возвращает идентификатор документа или -1, если документов больше нет.
        /// </summary>
        int NextDoc();

        /// <summary>
        /// Перейти к первому документу с id ≥ target.
        /// Возвращает идентификатор документа или -1, если документов больше нет.
        /// </summary>
        int Advance(int target);

        /// <summary>
        /// Дочитать позиции вхождений термина в текущем документе (одна позиция в списке).
        /// Вызывать только после NextDoc или Advance; для каждого документа — один раз.
        /// </summary>
        void ReadPositions(List<int> output);
    }
}
