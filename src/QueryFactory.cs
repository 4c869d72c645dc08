/*
 * Builds QueryList instances for documents of type TIn, all sharing one session provider.
 */
using System;
using System.Linq;

namespace Lantenix.Common.RavenDb
{
    public class QueryFactory<TIn>
    {
        private readonly IRavenSessionProvider _ravenSessionProvider;

        public QueryFactory(IRavenSessionProvider ravenSessionProvider)
        {
            _ravenSessionProvider = ravenSessionProvider;
        }

        /// <summary>
        /// mapFunc is wrapped in a LambdaMapper, and startIndex is passed on as the QueryList
        /// offset.
        /// </summary>
        public QueryList<TIn, TOut> Create<TOut>(Func<IQueryable<TIn>, IQueryable<TOut>> mapFunc, int startIndex = 0)
        {
            return new QueryList<TIn, TOut>(_ravenSessionProvider, new LambdaMapper<TIn, TOut>(mapFunc), startIndex);
        }

    }
}
