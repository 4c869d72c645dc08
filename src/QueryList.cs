/*
 * Builds the paging chain from the inside out: NonTrackingPageLoader, SkippingPageLoader given the
 * offset, PageFetcherUsingPageLoader, then LastPageCachingPageFetcher, which is handed to
 * PagedList.
 */
using Lantenix.Common.Utilities;

namespace Lantenix.Common.RavenDb
{
    public class QueryList<TIn, TOut>: PagedList<TOut>
    {
        public QueryList(IRavenSessionProvider ravenSessionProvider, IMap<TIn, TOut> mapper, int offset):
            base(new LastPageCachingPageFetcher<TOut>(new PageFetcherUsingPageLoader<TOut>(new SkippingPageLoader<TOut>(new NonTrackingPageLoader<TIn, TOut>(ravenSessionProvider, mapper), offset))))
        {
        }
    }
}
