/*
 * Loads filtered pages of T through a fresh session per call and stamps each item with the change
 * vector its session tracked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantenix.Common.DomainDriven;
using Lantenix.Common.Utilities;
using Raven.Client.Documents;
using Raven.Client.Documents.Session;

namespace Lantenix.Common.RavenDb;

public class TrackingPageLoader<T> : IPageLoader<T>
	where T : ICanSetETag<T>
{
	/// <summary>
	/// Count is computed on first request and cached for this instance's lifetime, so documents
	/// added later do not change it.
	/// </summary>
	private readonly Lazy<int> _count;
	private readonly IFilter<T> _filter;
	private readonly IRavenSessionProvider _sessionProvider;

	public TrackingPageLoader(IRavenSessionProvider sessionProvider, IFilter<T> filter)
	{
		_sessionProvider = sessionProvider;
		_filter = filter;
		_count = new(GetCount);
	}

	public int GetMaxItemCount() => _count.Value;

	public IReadOnlyList<T> Load(int startIndex, int maxItems)
	{
		using var session = _sessionProvider.OpenSession();
		// Blocks on the async query; change vectors are read before the using block ends, because
		// only the session that loaded an item tracks it.
		return GetQuery(session).Skip(startIndex).Take(maxItems).ToListAsync().Result
			.Select(item => item.WithETag(new ETag(session.Advanced.GetChangeVectorFor(item)))).ToArray();
	}

	/// <summary>
	/// Opens a session of its own, separate from any Load call.
	/// </summary>
	private int GetCount()
	{
		using var session = _sessionProvider.OpenSession();
		return GetQuery(session).CountAsync().Result;
	}

	private IQueryable<T> GetQuery(IAsyncDocumentSession session) => _filter.Map(session.Query<T>());
}
