/*
 * Checks that the event is a RevisionUpdated, reads its first generic argument, and opens and
 * disposes a session without other work.
 */
using System.Linq;
using System.Threading.Tasks;
using Conditions;
using Lantenix.Common.Bus;
using Lantenix.Common.DomainDriven;

namespace Lantenix.Common.RavenDb;

public class RevisionEventhandler (IRavenSessionProvider ravenSessionProvider) : IEventHandler
{
	public async Task Handle(Event message)
	{
		message
			.Requires()
			.IsOfType(typeof(RevisionUpdated<,>));

		var idType = message.GetType().GetGenericArguments().First();

		using var session = ravenSessionProvider.OpenSession();
		await Task.CompletedTask;
	}

	/// <summary>
	/// A Message that is not an Event throws InvalidCastException here.
	/// </summary>
	public Task Handle(Message message)
		=> Handle((Event)message);
}
