/*
 * A node in a folder's ancestor chain, each node linking to its own parent.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public sealed class EmailFolderParent
    {
        public long Id { get; set; }


        public string Name { get; set; }


        public long? ParentId { get; set; }


        public EmailFolderParent Parent { get; set; }

        #region Методы 
        /// <summary>
        /// Метод получения полного списка родительских папок, начиная с
        /// корневой
        /// </summary>
        public List<string> GetTree()
        {
            var result = new List<string>();

            // The recursion reaches the root first, so names come out root-first: for chain Inbox,
            // Work, Projects, calling on Projects gives [Inbox, Work, Projects].
            if (Parent != null)
            {
                result.AddRange(Parent.GetTree());
            }

            // Name is added as is, even when null, after all ancestors.
            result.Add(Name);

            return result;
        }

        #endregion
    }
}
