/*
 * Lists call states. Ringing is 0, so it is the default value of an unset CallStatus.
 */
namespace TORTELIO.Dialogs.Service.Models;

public enum CallStatus
{
	Ringing = 0,
	Active = 1,
	Ended = 2,
	Declined = 3,
	Missed = 4
}
