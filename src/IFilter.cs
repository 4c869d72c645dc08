/*
 * Narrows a query of T to a query of the same T.
 */
namespace Lantenix.Common.RavenDb;

public interface IFilter<T> : IMap<T, T>
{
}
