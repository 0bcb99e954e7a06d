/*
 * Declares a deleted-or-not check for a document by its long id.
 */
namespace Bralanor.Search.Core.Indexes
{
    interface IDeletedDocumentFilter
    {
        bool IsDeleted(long id);
    }
}
