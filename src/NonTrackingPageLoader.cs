/*
 * Loads pages of a mapped query. Every call opens its own session, builds the query from
 * session.Query<TIn> through the map, and blocks on the async result. The total count is computed
 * once, lazily, and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantenix.Common.Utilities;
using Raven.Client.Documents;
using Raven.Client.Documents.Session;

namespace Lantenix.Common.RavenDb
{
    public class NonTrackingPageLoader<TIn, TOut>: IPageLoader<TOut>
    {
        private readonly Lazy<int> _count;
        private readonly IRavenSessionProvider _sessionProvider;
        private readonly IMap<TIn, TOut> _map;

        public NonTrackingPageLoader(IRavenSessionProvider sessionProvider, IMap<TIn, TOut> map)
        {
            _sessionProvider = sessionProvider;
            _map = map;
            // The count query only runs the first time GetMaxItemCount is called. Its value is
            // then kept, so later changes to the data never alter it.
            _count = new Lazy<int>(GetCount);
        }

        private int GetCount()
        {
            using (var session = _sessionProvider.OpenSession())
            {
                return GetQuery(session).CountAsync().Result;
            }
        }

        private IQueryable<TOut> GetQuery(IAsyncDocumentSession session)
        {
            return _map.Map(session.Query<TIn>());
        }

        public int GetMaxItemCount()
        {
            return _count.Value;
        }

        public IReadOnlyList<TOut> Load(int startIndex, int maxItems)
        {
            using (var session = _sessionProvider.OpenSession())
            {
                // Skip and Take are applied after the map, so paging counts mapped items. For
                // example, startIndex 20 with maxItems 10 returns mapped items 20 to 29.
                return GetQuery(session).Skip(startIndex).Take(maxItems).ToListAsync().Result.ToArray();
            }
        }
    }
}
