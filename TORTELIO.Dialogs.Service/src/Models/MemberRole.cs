/*
 * Ranks chat members with numeric values that rise from Member at 0 to Owner at 2.
 */
namespace TORTELIO.Dialogs.Service.Models;

public enum MemberRole
{
	Member = 0,
	Admin = 1,
	Owner = 2
}
