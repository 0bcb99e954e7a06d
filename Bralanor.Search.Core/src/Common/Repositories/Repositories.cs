using System.Collections.Generic;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Common.Repositories
{
    /// <summary>
    /// Изменение для объекта
    /// </summary>
    public sealed class HighlightObjectChanges
    {
        /// <summary>
        /// Тип
        /// </summary>
        public HighlightObjectChangesType Type { get; set; }

        /// <summary>
        /// Объект
        /// </summary>
        public HighlightObjectInfo Object { get; set; }
    }

    /// <summary>
    /// Вес
    /// </summary>
    public sealed class HighlightObjectWeak
    {
        /// <summary>
        /// Слабые синонимы
        /// </summary>
        public List<string> WeakSynonyms { get; set; }

        /// <summary>
        /// Слабые синонимы
        /// </summary>
        internal Dictionary<string, List<long>> WeakSynonymTerms { get; set; }

        /// <summary>
        /// Контекст
        /// </summary>
        public List<string> WeakSearchContext { get; set; }

        /// <summary>
        /// Контекст
        /// </summary>
        internal Dictionary<string, List<long>> WeakSearchContextTerms { get; set; }
    }

    /// <summary>
    /// Информация о подсвечиваемом объекте
    /// </summary>
    public sealed class HighlightObjectInfo
    {
        /// <summary>
        /// Номер объекта
        /// </summary>
        public string Id { get; set; }
       
        /// <summary>
        /// Имя
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Сильные синонимы
        /// </summary>
        public List<string> StrongSynonyms { get; set; }

        /// <summary>
        /// No property in these classes has an initializer, so Weak and its lists stay null until a
        /// caller assigns them. The two term dictionaries are internal, so code outside this
        /// assembly sees only the WeakSynonyms and WeakSearchContext word lists, not the term maps.
        /// </summary>
        public HighlightObjectWeak Weak { get; set; }

        /// <summary>
        /// Тип объекта
        /// </summary>
        public ObjectType Type { get; set; }
    }

    /// <summary>
    /// Найденный подсвечиваемый объект
    /// </summary>
    public sealed class FoundHighlightObject
    {
        /// <summary>
        /// Top 5 словосочетаний 
        /// </summary>
        public List<MatchWordToken> Tokens { get; set; }
    }
}
