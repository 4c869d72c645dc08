/*
 * Loads pages of documents of type T from RavenDB through a filtered query and tags each result
 * with its change vector as an ETag. Counting and loading each open their own session and share
 * GetQuery, so the total and the pages use the same filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantenix.Common.DomainDriven;
using Lantenix.Common.NonNullable;
using Lantenix.Common.NonNullable.RavenDb;
using Lantenix.Common.Utilities;
using Raven.Client.Documents;
using Raven.Client.Documents.Session;

namespace Lantenix.Common.RavenDb
{
    public class RavenDbPageLoader<T> : IPageLoader<T> where T : ICanSetETag<T>
    {
        private readonly Lazy<int> _count;
        private readonly _<IFilter<T>> _filter;
        private readonly _<IRavenSessionProvider> _sessionProvider;

        public RavenDbPageLoader(_<IRavenSessionProvider> sessionProvider, _<IFilter<T>> filter)
        {
            _sessionProvider = sessionProvider;
            _filter = filter;
            // Deferred, so the count query runs on the first GetMaxItemCount call and that number
            // is reused afterwards even if documents change.
            _count = new Lazy<int>(GetCount);
        }

        public int GetMaxItemCount()
        {
            return _count.Value;
        }

        public _<IReadOnlyList<T>> Load(int startIndex, int maxItems)
        {
            using (var session = _sessionProvider.__.OpenSession())
            {
                // Skip and Take page the query, so startIndex 20 and maxItems 10 yield its 21st to
                // 30th items; change vectors are read while the session is still open.
                return ((IReadOnlyList<T>)GetQuery(session)
                    .Skip(startIndex)
                    .Take(maxItems)
                    .ToListAsync()
                    .Result
                    .Select(item => item
                        .WithETag(
                            new ETag(
                                session.Advanced.GetChangeVectorFor(item)))
                        .__)
                    .ToArray())
                    .AsNonNullable();
            }
        }

        private int GetCount()
        {
            using (var session = _sessionProvider.__.OpenSession())
            {
                return GetQuery(session).CountAsync().Result;
            }
        }

        private IQueryable<T> GetQuery(IAsyncDocumentSession session)
        {
            return _filter.__.Filter(session.Query<T>());
        }
    }
}
