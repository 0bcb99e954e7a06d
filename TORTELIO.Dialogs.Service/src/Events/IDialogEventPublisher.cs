/*
 * Declares a single async entry point that takes a DialogEvent and publishes it.
 */
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Events;

public interface IDialogEventPublisher
{
	Task PublishAsync (DialogEvent dialogEvent, CancellationToken cancellationToken);
}
