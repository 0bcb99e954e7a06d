
/*
 * Sealed data holder for a widget: id, name, integer type code and visibility flag.
 */
namespace TORTELIO.Storage.Server.Api.Host.Models.Widgets
{
    public sealed class WidgetDataModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public bool IsVisible { get; set; }
    }
}
