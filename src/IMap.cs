/*
 * Turns a query of one element type into a query of another.
 */
using System.Linq;

namespace Lantenix.Common.RavenDb;

public interface IMap<in TIn, out TOut>
{
	IQueryable<TOut> Map(IQueryable<TIn> items);
}
