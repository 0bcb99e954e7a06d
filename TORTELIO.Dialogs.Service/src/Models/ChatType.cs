/*
 * Numbering starts at 1, so a default 0 is not any named chat type.
 */
namespace TORTELIO.Dialogs.Service.Models;

public enum ChatType
{
	Direct = 1,
	Group = 2,
	Saved = 3,
	Channel = 4
}
