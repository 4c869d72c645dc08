/*
 * An IFilter that returns the query it is given, unchanged.
 */
using System.Linq;

namespace Lantenix.Common.RavenDb
{
    public class NoFilter<T>: IFilter<T>
    {
        public IQueryable<T> Map(IQueryable<T> items)
        {
            return items;
        }
    }
}
