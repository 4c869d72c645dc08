/*
 * Stand-in for Lantenix.Common.DomainDriven, the maker's library, which is not served: events and
 * the ETag made from a document's change vector.
 */
using Lantenix.Common.Bus;

namespace Lantenix.Common.DomainDriven;

public class Event : Message;

public class RevisionUpdated<TId, T> : Event;

public class ETag(string changeVector)
{
	public override string ToString() => changeVector;
}
