/*
 * Two file namespaces with implicit values, PAGES = 0 and FORMS = 1.
 */
namespace TORTELIO.Pages.Dal.Enums
{
    public enum FileNamespace
    {
        PAGES,
        FORMS
    }
}
