/*
 * Tells what a message carries, with Text as the default 0 value.
 */
namespace TORTELIO.Dialogs.Service.Models;

public enum MessageKind
{
	Text = 0,
	Call = 1,
	Poll = 2,
	Topic = 3
}
