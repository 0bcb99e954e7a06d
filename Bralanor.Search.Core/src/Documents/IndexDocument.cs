/*
 * Holds a search-index document: an external id, a numeric id, a type, two timestamps, indexed
 * fields, and filter fields keyed by name. Both collections are created on the first Add.
 * GetFields can also fill the field list from serialized strings the first time fields are
 * requested, and the list is then kept. Hash falls back to the MD5 string of the external id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.Helpers;

namespace Bralanor.Search.Core.Documents
{
    /// <summary>
    /// Документ индекса
    /// </summary>
    public sealed class IndexDocument
    {
        internal double? _score;
        internal FileRowInfo FileRowInfo;
        internal Common.Entities.FileRow FileRow;
        internal string _externalId;
        internal long _id;
        internal DocumentType _documentType;
        internal DateTime _timestamp;
        internal DateTime _published;
        private string _hash;
        /// <summary>
        /// These are serialized field strings. They are decoded into _fields only by GetFields, and
        /// only while _fields is still null.
        /// </summary>
        internal List<string> _fieldSerialized;
        internal List<IndexField> _fields;
        internal Dictionary<string, FilterField> _filterFields;
        
        public double? Score
        {
            get => _score;
        }
     
        public string ExternalId
        {
            get => _externalId;
        }

        public long Id
        {
            get => _id;
        }

        public DocumentType DocumentType
        {
            get => _documentType;
        }

        public DateTime Timestamp
        {
            get => _timestamp;
        }

        public DateTime Published
        {
            get => _published;
        }

        public string Hash
        {
            get
            {
                // The hash is computed on the first read and cached. Setting it to null or empty
                // makes the next read compute it again from ExternalId.
                if (string.IsNullOrEmpty(_hash))
                {
                    _hash = ExternalId.ComputeMd5String();
                }
                return _hash;
            }
            set
            {
                _hash = value;
            }
        }

        /// <summary>
        /// Both dates default to the current UTC time.
        /// </summary>
        public IndexDocument(string externalId)
        {
            _timestamp = DateTime.UtcNow;
            _published = DateTime.UtcNow;
            _externalId = externalId;
        }

        public IndexDocument(string externalId, long id) : this(externalId)
        {
            _id = id;
        }

        /// <summary>
        /// Unlike the public constructors, this keeps the given dates rather than the current time.
        /// The type stays at its default and there are no fields.
        /// </summary>
        internal static IndexDocument CreateShort(string externalId, long id, DateTime published, DateTime timestamp)
        {
            return new IndexDocument(id, externalId, published, timestamp);
        }

        /// <summary>
        /// The id comes first here, which keeps this signature apart from the public (string, long)
        /// constructor.
        /// </summary>
        private IndexDocument(long id, string externalId, DateTime published, DateTime timestamp)
        {
            _externalId = externalId;
            _id = id;
            _published = published;
            _timestamp = timestamp;
        }

        /// <summary>
        /// Chaining sets both dates twice, and the later assignment here wins. A null argument
        /// again means the current UTC time.
        /// </summary>
        public IndexDocument(string externalId, long id, DateTime? timestamp = null,
            DateTime? published = null, DocumentType documentType = DocumentType.Unknown)
            : this(externalId, id)
        {
            _timestamp = timestamp ?? DateTime.UtcNow;
            _published = published ?? DateTime.UtcNow;
            _documentType = documentType;
        }

        public void Add(IndexField item)
        {
            if (_fields == null)
            {
                _fields = new List<IndexField>(3);
            }
            _fields.Add(item);
        }

        public void Add(FilterField item)
        {
            if (_filterFields == null)
            {
                _filterFields = new Dictionary<string, FilterField>(1);
            }
            // Dictionary.Add throws if a filter field with the same name was already added.
            _filterFields.Add(item._name, item);
        }

        /// <summary>
        /// This returns null, not an empty sequence, when no field was added or decoded.
        /// FilterFields behaves the same way.
        /// </summary>
        public IEnumerable<IndexField> Fields => _fields;

        public IEnumerable<FilterField> FilterFields => _filterFields?.Values;

        public IndexField this[string fName] => GetFields(fName).FirstOrDefault();

        public IEnumerable<IndexField> GetFields(string fName)
        {
            // Once any field has been added through Add, the serialized strings are never decoded.
            if (_fields == null && _fieldSerialized.FastAny())
            {
                _fields = new List<IndexField>(_fieldSerialized.Count);
                foreach (var item in _fieldSerialized)
                {
                    _fields.Add(item.DeserializeFieldFromShort());
                }
            }
            // A field matches when its name equals fName, when its upper-cased name equals fName,
            // or when fName is "*". For example, a field "title" matches "title", "TITLE" and "*",
            // but not "Title".
            return (_fields ?? Enumerable.Empty<IndexField>()).Where(x => x._name == fName  || x._name.ToUpperInvariant() == fName || fName == "*");
        }

        public IndexDocument Clone()
        {
            // Copied fields keep Name, Value, IsIndex and IsStore, and they share the same Tokens
            // list. Fields that exist only in serialized form are not carried over. Filter fields
            // are copied through their own Clone, and reading Hash computes it if it was still
            // empty.
            var c = new IndexDocument(ExternalId, Id);
            if (_fields != null)
            {
                c._fields = new List<IndexField>(_fields.Count);
                foreach (var item in _fields)
                {
                    c._fields.Add(new IndexField(item.Name, item.Value)
                    {
                        IsIndex = item.IsIndex,
                        IsStore = item.IsStore,
                        Tokens = item.Tokens
                    });
                }
            }
            if (_filterFields != null)
            {
                c._filterFields = new Dictionary<string, FilterField>(_filterFields.Count);
                foreach (var item in _filterFields)
                {
                    c._filterFields.Add(item.Key, item.Value.Clone());
                }
            }
            c._documentType = DocumentType;
            c._published = Published;
            c._timestamp = Timestamp;
            c.Hash = Hash;
            return c;
        }
    }
}
