/*
 * Lets an item produce a T carrying the given ETag.
 */
using Lantenix.Common.DomainDriven;

namespace Lantenix.Common.RavenDb;

public interface ICanSetETag<T>
{
	T WithETag(ETag eTag);
}
