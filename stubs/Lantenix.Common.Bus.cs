/*
 * Stand-in for Lantenix.Common.Bus, the maker's library, which is not served: the message types and
 * the handler interface that the library implements.
 */
using System.Threading.Tasks;
using Lantenix.Common.DomainDriven;

namespace Lantenix.Common.Bus;

public class Message;

public interface IEventHandler
{
	Task Handle(Event message);
	Task Handle(Message message);
}
