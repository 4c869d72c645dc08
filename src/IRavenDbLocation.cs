/*
 * Gives the server URL that the document store wrapper connects to.
 */
using System;

namespace Lantenix.Common.RavenDb;

public interface IRavenDbLocation
{
	Uri Url { get; }
}
