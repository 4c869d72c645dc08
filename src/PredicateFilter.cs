/*
 * Narrows a query to the items that match a predicate.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Lantenix.Common.RavenDb
{
    public class PredicateFilter<T>: IFilter<T>
    {
        /// <summary>
        /// The predicate is an expression rather than a delegate, so Where stays on IQueryable and
        /// the query provider can translate it.
        /// </summary>
        private readonly Expression<Func<T, bool>> _predicate;

        public PredicateFilter(Expression<Func<T, bool>> predicate)
        {
            _predicate = predicate;
        }

        public IQueryable<T> Map(IQueryable<T> items)
        {
            return items.Where(_predicate);
        }
    }
}
