using System.Collections.Generic;

namespace TORTELIO.Dialogs.Service.Events;

/// <summary>The WebSocket connections of the users currently online, by user id.</summary>
public interface IConnectionRegistry
{
	/// <summary>
	/// A user may hold several sockets at once, so Get returns a list.
	/// </summary>
	void Add (DialogSocket socket);

	void Remove (DialogSocket socket);

	IReadOnlyList<DialogSocket> Get (long userId);

	/// <summary>Whether any of the given users has at least one open connection.</summary>
	bool HasAny (IEnumerable<long> userIds);
}
