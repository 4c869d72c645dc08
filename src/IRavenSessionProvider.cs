/*
 * Supplies async sessions; each caller disposes the session it opens.
 */
using Raven.Client.Documents.Session;

namespace Lantenix.Common.RavenDb;

public interface IRavenSessionProvider
{
	IAsyncDocumentSession OpenSession();
}
