/*
 * Stand-in for Lantenix.Common.Utilities, the maker's library, which is not served: a read-only
 * list that fetches its items a page at a time from a page loader.
 */
using System.Collections;
using System.Collections.Generic;

namespace Lantenix.Common.Utilities;

public interface IPageLoader<T>
{
	int GetMaxItemCount();
	IReadOnlyList<T> Load(int startIndex, int maxItems);
}

public interface IPageFetcher<T>
{
	int PageSize { get; }
	int GetMaxItemCount();
	IReadOnlyList<T> Fetch(int page);
}

public class PageFetcherUsingPageLoader<T>(IPageLoader<T> loader) : IPageFetcher<T>
{
	public int PageSize => 20;
	public int GetMaxItemCount() => loader.GetMaxItemCount();
	public IReadOnlyList<T> Fetch(int page) => loader.Load(page * PageSize, PageSize);
}

/// <summary>
/// Asked for the page it fetched last, hands it out again without fetching.
/// </summary>
public class LastPageCachingPageFetcher<T>(IPageFetcher<T> fetcher) : IPageFetcher<T>
{
	private int _page = -1;
	private IReadOnlyList<T> _items;

	public int PageSize => fetcher.PageSize;
	public int GetMaxItemCount() => fetcher.GetMaxItemCount();

	public IReadOnlyList<T> Fetch(int page)
	{
		if (page != _page)
		{
			_items = fetcher.Fetch(page);
			_page = page;
		}
		return _items;
	}
}

public class PagedList<T>(IPageFetcher<T> fetcher) : IReadOnlyList<T>
{
	public int Count => fetcher.GetMaxItemCount();
	public T this[int index] => fetcher.Fetch(index / fetcher.PageSize)[index % fetcher.PageSize];

	public IEnumerator<T> GetEnumerator()
	{
		for (var index = 0; index < Count; index++)
			yield return this[index];
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
