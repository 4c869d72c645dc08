/*
 * Stand-in for the RavenDB 5.x client and its server, which are not served here: an in-memory
 * DocumentStore. Its documents live as JSON in one set per URL, which every store pointed at that
 * URL shares, and are written and read with the serializer that the conventions customize. What
 * no job uses (time series, subscriptions, operations, indexes, bulk insert, changes, caching,
 * requests, the other events) is an empty type, and its members do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Raven.Client.Documents.BulkInsert;
using Raven.Client.Documents.Changes;
using Raven.Client.Documents.Conventions;
using Raven.Client.Documents.Identity;
using Raven.Client.Documents.Indexes;
using Raven.Client.Documents.Operations;
using Raven.Client.Documents.Session;
using Raven.Client.Documents.Smuggler;
using Raven.Client.Documents.Subscriptions;
using Raven.Client.Documents.TimeSeries;
using Raven.Client.Http;
using Raven.Client.Json.Serialization.NewtonsoftJson;

namespace Raven.Client
{
	public class Parameters : Dictionary<string, object>;
}

namespace Raven.Client.Documents
{
	public interface IDocumentStore : IDisposable
	{
		IDocumentStore Initialize();
		IAsyncDocumentSession OpenAsyncSession();
	}

	public class DocumentStore : IDocumentStore
	{
		private static readonly ConcurrentDictionary<string, ServerDocuments> _servers = new();

		internal ServerDocuments Documents { get; private set; }
		internal JsonSerializer Serializer { get; private set; }

		public string[] Urls { get; set; }
		public DocumentConventions Conventions { get; } = new();
		public string Identifier { get; set; }
		public string Database { get; set; }
		public bool WasDisposed { get; private set; }
		public X509Certificate2 Certificate { get; }
		public IHiLoIdGenerator HiLoIdGenerator { get; }
		public TimeSeriesOperations TimeSeries { get; }
		public DocumentSubscriptions Subscriptions { get; }
		public MaintenanceOperationExecutor Maintenance { get; }
		public OperationExecutor Operations { get; }
		public DatabaseSmuggler Smuggler { get; }

		public event EventHandler<BeforeQueryEventArgs> OnBeforeQuery;
		public event EventHandler<BeforeStoreEventArgs> OnBeforeStore;
		public event EventHandler<AfterSaveChangesEventArgs> OnAfterSaveChanges;
		public event EventHandler<BeforeDeleteEventArgs> OnBeforeDelete;
		public event EventHandler<SessionCreatedEventArgs> OnSessionCreated;
		public event EventHandler<BeforeConversionToDocumentEventArgs> OnBeforeConversionToDocument;
		public event EventHandler<AfterConversionToDocumentEventArgs> OnAfterConversionToDocument;
		public event EventHandler<BeforeConversionToEntityEventArgs> OnBeforeConversionToEntity;
		public event EventHandler<AfterConversionToEntityEventArgs> OnAfterConversionToEntity;
		public event EventHandler<FailedRequestEventArgs> OnFailedRequest;
		public event EventHandler<BeforeRequestEventArgs> OnBeforeRequest;
		public event EventHandler<SucceedRequestEventArgs> OnSucceedRequest;
		public event EventHandler<TopologyUpdatedEventArgs> OnTopologyUpdated;
		public event EventHandler<SessionDisposingEventArgs> OnSessionDisposing;
		public event EventHandler AfterDispose;

		/// <summary>
		/// Takes the documents of the first URL and the serializer that the conventions customize.
		/// </summary>
		public IDocumentStore Initialize()
		{
			// Takes only Urls[0], ignores Database and contacts no server; the real client
			// connects to the nodes and database it is given.
			Documents = _servers.GetOrAdd(Urls[0], _ => new ServerDocuments());
			Serializer = JsonSerializer.Create();
			Conventions.Serialization?.CustomizeJsonSerializer?.Invoke(Serializer);
			return this;
		}

		internal void BeforeQuery(object session, BeforeQueryEventArgs e) => OnBeforeQuery?.Invoke(session, e);

		public IAsyncDocumentSession OpenAsyncSession() => new DocumentSession(this);
		/// <summary>
		/// The database name and the session options are ignored here, unlike the real client,
		/// which opens the session on that database with those options.
		/// </summary>
		public IAsyncDocumentSession OpenAsyncSession(string database) => new DocumentSession(this);
		public IAsyncDocumentSession OpenAsyncSession(SessionOptions sessionOptions) => new DocumentSession(this);
		public IDocumentSession OpenSession() => new DocumentSession(this);
		public IDocumentSession OpenSession(string database) => new DocumentSession(this);
		public IDocumentSession OpenSession(SessionOptions sessionOptions) => new DocumentSession(this);
		/// <summary>
		/// Here Dispose only sets the flag; the real store also releases its request executors and
		/// connections.
		/// </summary>
		public void Dispose() => WasDisposed = true;

		/// <summary>
		/// Returns null here, where the real client gives a changes object.
		/// </summary>
		public IDatabaseChanges Changes(string database = null) => null;
		public IDatabaseChanges Changes(string database, string nodeTag) => null;
		public IDisposable AggressivelyCacheFor(TimeSpan cacheDuration, string database = null) => null;
		public IDisposable AggressivelyCacheFor(TimeSpan cacheDuration, AggressiveCacheMode mode, string database = null) => null;
		public ValueTask<IDisposable> AggressivelyCacheForAsync(TimeSpan cacheDuration, string database = null) => default;
		public ValueTask<IDisposable> AggressivelyCacheForAsync(TimeSpan cacheDuration, AggressiveCacheMode mode, string database = null) => default;
		public IDisposable AggressivelyCache(string database = null) => null;
		public ValueTask<IDisposable> AggressivelyCacheAsync(string database = null) => default;
		public IDisposable DisableAggressiveCaching(string database = null) => null;
		/// <summary>
		/// Does nothing here; the real client creates the index on the server.
		/// </summary>
		public void ExecuteIndex(IAbstractIndexCreationTask task, string database = null) { }
		public void ExecuteIndexes(IEnumerable<IAbstractIndexCreationTask> tasks, string database = null) { }
		public Task ExecuteIndexAsync(IAbstractIndexCreationTask task, string database = null, CancellationToken token = default) => Task.CompletedTask;
		public Task ExecuteIndexesAsync(IEnumerable<IAbstractIndexCreationTask> tasks, string database = null, CancellationToken token = default) => Task.CompletedTask;
		/// <summary>
		/// Returns null here, unlike the real client, which starts a bulk insert.
		/// </summary>
		public BulkInsertOperation BulkInsert(string database = null, CancellationToken token = default) => null;
		public BulkInsertOperation BulkInsert(string database, BulkInsertOptions options, CancellationToken token = default) => null;
		public BulkInsertOperation BulkInsert(BulkInsertOptions options, CancellationToken token = default) => null;
		public RequestExecutor GetRequestExecutor(string database = null) => null;
		public IDisposable SetRequestTimeout(TimeSpan timeout, string database = null) => null;
	}

	/// <summary>
	/// What the server at one URL holds: documents by id, in the order they were first stored.
	/// </summary>
	internal class ServerDocuments
	{
		private readonly Dictionary<string, (string Collection, string Json, string ChangeVector)> _documents = new();
		private long _etag;

		/// <summary>
		/// Every write gives the document a new change vector; a document without an id gets one.
		/// </summary>
		internal (string Id, string ChangeVector) Put(string id, string collection, string json)
		{
			lock (_documents)
			{
				var changeVector = $"A:{++_etag}";
				id ??= $"{collection}/{_etag}";
				_documents[id] = (collection, json, changeVector);
				return (id, changeVector);
			}
		}

		internal (string Id, string Json, string ChangeVector)[] In(string collection)
		{
			lock (_documents)
				return _documents.Where(document => document.Value.Collection == collection)
					.Select(document => (document.Key, document.Value.Json, document.Value.ChangeVector)).ToArray();
		}
	}
}

namespace Raven.Client.Documents.Conventions
{
	public class DocumentConventions
	{
		public NewtonsoftJsonSerializationConventions Serialization { get; set; }
		public Func<dynamic, string> FindCollectionNameForDynamic { get; set; }
	}
}

namespace Raven.Client.Json.Serialization.NewtonsoftJson
{
	public class NewtonsoftJsonSerializationConventions
	{
		public Action<JsonSerializer> CustomizeJsonSerializer { get; set; }
	}
}

namespace Raven.Client.Documents.BulkInsert
{
	public class BulkInsertOperation;
	public class BulkInsertOptions;
}

namespace Raven.Client.Documents.Changes
{
	public interface IDatabaseChanges;
}

namespace Raven.Client.Documents.Identity
{
	public interface IHiLoIdGenerator;
}

namespace Raven.Client.Documents.Indexes
{
	public interface IAbstractIndexCreationTask;
}

namespace Raven.Client.Documents.Operations
{
	public class OperationExecutor;
	public class MaintenanceOperationExecutor;
}

namespace Raven.Client.Documents.Smuggler
{
	public class DatabaseSmuggler;
}

namespace Raven.Client.Documents.Subscriptions
{
	public class DocumentSubscriptions;
}

namespace Raven.Client.Documents.TimeSeries
{
	public class TimeSeriesOperations;
}

namespace Raven.Client.Http
{
	public class RequestExecutor;
	public enum AggressiveCacheMode { }
	public class FailedRequestEventArgs : EventArgs;
	public class BeforeRequestEventArgs : EventArgs;
	public class SucceedRequestEventArgs : EventArgs;
	public class TopologyUpdatedEventArgs : EventArgs;
}
