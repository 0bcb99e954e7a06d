using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Dialogs.Service.Events;

/// <summary>The open dialog sockets of this instance, by user id.</summary>
public sealed class ConnectionRegistry : IConnectionRegistry
{
	readonly ConcurrentDictionary<long, ConcurrentDictionary<Guid, DialogSocket>> _sockets = new ();

	public void Add (DialogSocket socket)
	{
		ArgumentNullException.ThrowIfNull (socket);
		_sockets.GetOrAdd (socket.UserId, _ => new ConcurrentDictionary<Guid, DialogSocket> ()) [socket.Id] = socket;
	}

	public void Remove (DialogSocket socket)
	{
		ArgumentNullException.ThrowIfNull (socket);
		if (_sockets.TryGetValue (socket.UserId, out var sockets))
			sockets.TryRemove (socket.Id, out _);
	}

	public IReadOnlyList<DialogSocket> Get (long userId)
	{
		return _sockets.TryGetValue (userId, out var sockets)
			? sockets.Values.Where (s => s.IsOpen).ToList ()
			: Array.Empty<DialogSocket> ();
	}

	public bool HasAny (IEnumerable<long> userIds)
	{
		return (userIds ?? Enumerable.Empty<long> ()).Any (id => Get (id).Count > 0);
	}
}
