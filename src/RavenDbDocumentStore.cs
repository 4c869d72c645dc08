/*
 * Wraps a RavenDB DocumentStore behind IDocumentStore, configuring it once in the constructor and
 * then forwarding every member to it. The constructor points the store at one server URL, adds the
 * injected JSON converters plus the F# list converter, names collections for dynamic objects by
 * their event type, hooks query logging and initializes the store. After that, all properties,
 * events and methods act on the inner store, so event handlers see it as sender and disposing the
 * wrapper disposes it. The query hook waits until the query has an operation and logs its text
 * with parameter values filled in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Lantenix.Common.ExtensionMethods;
using Lantenix.Common.Logging;
using Raven.Client;
using Raven.Client.Documents;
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

namespace Lantenix.Common.RavenDb;

public class RavenDbDocumentStore : IDocumentStore
{
	/// <summary>
	/// Logger scoped to this instance; only the before-query hook writes to it.
	/// </summary>
	private readonly ILog _log;
	private readonly DocumentStore _documentStore;
	
	/// <summary>
	/// Converters added to every serializer after the provider-supplied ones; static, so all
	/// instances share them.
	/// </summary>
	private static readonly JsonConverter[] _converters = new JsonConverter[]
	{
		new FSharpListConverter(),
	};

	public RavenDbDocumentStore(DocumentStore documentStore, IRavenDbLocation ravenDbLocation, 
		ILog log, IReadOnlyCollection<RavenConverterProvider> converterProviders)
	{
		_log = log.For(this);
		// Subscribed before Initialize so the logging hook is already in place for the first
		// query.
		documentStore.OnBeforeQuery += RavenDbDocumentStore_OnBeforeQuery;
		// Replaces any URLs already set on the injected store with the single configured location.
		documentStore.Urls = new[] { ravenDbLocation.Url.ToString() };
		// Provider converters are added first and the static ones last; Newtonsoft uses the first
		// converter that accepts a type, so a provider converter wins over FSharpListConverter for
		// the same type.
		documentStore.Conventions.Serialization = new NewtonsoftJsonSerializationConventions
		{
			CustomizeJsonSerializer = serializer => converterProviders
				.Select(provider => provider.Get())
				.Concat(_converters)
				.ForEach(serializer.Converters.Add)
		};
		// Uses dynamic binding: every dynamic object stored must expose Cargo.EventType, or a
		// runtime binder exception is thrown; an object whose event type is Shop.OrderPlaced goes
		// to collection "Shop.OrderPlaced".
		documentStore.Conventions.FindCollectionNameForDynamic =
			dynamicObject => dynamicObject.Cargo.EventType.FullName;
		// All configuration above must come before this call, because RavenDB rejects changes to
		// URLs and conventions once a store is initialized.
		documentStore.Initialize();
		_documentStore = documentStore;
	}
	
	/// <summary>
	/// From here on, members forward unchanged to the inner store.
	/// </summary>
	public X509Certificate2 Certificate => _documentStore.Certificate;
	public IHiLoIdGenerator HiLoIdGenerator => _documentStore.HiLoIdGenerator;
	public string Identifier { get => _documentStore.Identifier;
		set => _documentStore.Identifier = value; }
	public TimeSeriesOperations TimeSeries => _documentStore.TimeSeries;
	public DocumentConventions Conventions => _documentStore.Conventions;
	public string[] Urls => _documentStore.Urls;
	public DocumentSubscriptions Subscriptions => _documentStore.Subscriptions;
	public string Database { get => _documentStore.Database;
		set => _documentStore.Database = value; }
	public MaintenanceOperationExecutor Maintenance => _documentStore.Maintenance;
	public OperationExecutor Operations => _documentStore.Operations;
	public DatabaseSmuggler Smuggler => _documentStore.Smuggler;
	public bool WasDisposed => _documentStore.WasDisposed;

	/// <summary>
	/// Event accessors attach handlers directly to the inner store, so handlers receive it, not
	/// this wrapper, as sender.
	/// </summary>
	public event EventHandler<BeforeStoreEventArgs> OnBeforeStore
	{
		add => _documentStore.OnBeforeStore += value;
		remove => _documentStore.OnBeforeStore -= value;
	}
	public event EventHandler<AfterSaveChangesEventArgs> OnAfterSaveChanges
	{
		add => _documentStore.OnAfterSaveChanges += value;
		remove => _documentStore.OnAfterSaveChanges -= value;
	}
	public event EventHandler<BeforeDeleteEventArgs> OnBeforeDelete
	{
		add => _documentStore.OnBeforeDelete += value;
		remove => _documentStore.OnBeforeDelete -= value;
	}
	public event EventHandler<BeforeQueryEventArgs> OnBeforeQuery
	{
		add => _documentStore.OnBeforeQuery += value;
		remove => _documentStore.OnBeforeQuery -= value;
	}
	
	public event EventHandler<SessionCreatedEventArgs> OnSessionCreated
	{
		add => _documentStore.OnSessionCreated += value;
		remove => _documentStore.OnSessionCreated -= value;
	}
	public event EventHandler<BeforeConversionToDocumentEventArgs> OnBeforeConversionToDocument
	{
		add => _documentStore.OnBeforeConversionToDocument += value;
		remove => _documentStore.OnBeforeConversionToDocument -= value;
	}
	public event EventHandler<AfterConversionToDocumentEventArgs> OnAfterConversionToDocument
	{
		add => _documentStore.OnAfterConversionToDocument += value;
		remove => _documentStore.OnAfterConversionToDocument -= value;
	}
	public event EventHandler<BeforeConversionToEntityEventArgs> OnBeforeConversionToEntity
	{
		add => _documentStore.OnBeforeConversionToEntity += value;
		remove => _documentStore.OnBeforeConversionToEntity -= value;
	}
	public event EventHandler<AfterConversionToEntityEventArgs> OnAfterConversionToEntity
	{
		add => _documentStore.OnAfterConversionToEntity += value;
		remove => _documentStore.OnAfterConversionToEntity -= value;
	}
	public event EventHandler<FailedRequestEventArgs> OnFailedRequest
	{
		add => _documentStore.OnFailedRequest += value;
		remove => _documentStore.OnFailedRequest -= value;
	}
	public event EventHandler<BeforeRequestEventArgs> OnBeforeRequest
	{
		add => _documentStore.OnBeforeRequest += value;
		remove => _documentStore.OnBeforeRequest -= value;
	}
	public event EventHandler<SucceedRequestEventArgs> OnSucceedRequest
	{
		add => _documentStore.OnSucceedRequest += value;
		remove => _documentStore.OnSucceedRequest -= value;
	}
	public event EventHandler<TopologyUpdatedEventArgs> OnTopologyUpdated
	{
		add => _documentStore.OnTopologyUpdated += value;
		remove => _documentStore.OnTopologyUpdated -= value;
	}
	public event EventHandler<SessionDisposingEventArgs> OnSessionDisposing
	{
		add => _documentStore.OnSessionDisposing += value;
		remove => _documentStore.OnSessionDisposing -= value;
	}
	public event EventHandler AfterDispose
	{
		add => _documentStore.AfterDispose += value;
		remove => _documentStore.AfterDispose -= value;
	}

	/// <summary>
	/// Builds a Debug log entry for each query with its parameter values substituted in; all the
	/// work runs inside the message lambda handed to the logger.
	/// </summary>
	private void RavenDbDocumentStore_OnBeforeQuery(object sender, BeforeQueryEventArgs e)
	{
		_log.This(() =>
		{
			// The query operation may still be under construction when the event fires; this
			// blocks the querying thread in 500 ms steps until it exists, then reads the query
			// text.
			while (e.QueryCustomization.QueryOperation == null)
			{
				_log.This(() => "Query not yet initialized. Delaying to give running initialization a chance to finish").Trace();
				Thread.Sleep(500);
			}
			var query = e.QueryCustomization.ToString();

			// Parameters are read by reflection from an instance field named QueryParameters,
			// public or not; if the field is missing or holds no Parameters, an empty set is used
			// and the text is logged unchanged.
			var parameters = e.QueryCustomization
				.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
				.FirstOrDefault(info => info.Name == "QueryParameters")
				?.GetValue(e.QueryCustomization) as Parameters ?? new Parameters();
				
			// Replaces each $name with its value, so "where Age > $p0" with p0 = 30 becomes "where
			// Age > 30".
			var queryWithValues = parameters.Aggregate(query ?? string.Empty,
				(previous, pair) => previous.Replace($"${pair.Key}", $"{pair.Value}"));
			
			return $"Executing query: {queryWithValues}";
		}).Debug();
	}
		
	public IDatabaseChanges Changes(string database = null) => _documentStore.Changes(database);
	public IDatabaseChanges Changes(string database, string nodeTag) => _documentStore.Changes(database, nodeTag);
	public IDisposable AggressivelyCacheFor(TimeSpan cacheDuration, string database = null) => _documentStore.AggressivelyCacheFor(cacheDuration, database);

	public IDisposable AggressivelyCacheFor(TimeSpan cacheDuration, AggressiveCacheMode mode,
		string database = null) => _documentStore.AggressivelyCacheFor(cacheDuration, mode, database);
	public ValueTask<IDisposable> AggressivelyCacheForAsync(TimeSpan cacheDuration, string database = null) =>
		_documentStore.AggressivelyCacheForAsync(cacheDuration, database);

	public ValueTask<IDisposable> AggressivelyCacheForAsync(TimeSpan cacheDuration, AggressiveCacheMode mode,
		string database = null) => _documentStore.AggressivelyCacheForAsync(cacheDuration, mode, database);
	public IDisposable AggressivelyCache(string database = null) => _documentStore.AggressivelyCache(database);
	public ValueTask<IDisposable> AggressivelyCacheAsync(string database = null) => _documentStore.AggressivelyCacheAsync(database);
	public IDisposable DisableAggressiveCaching(string database = null) => _documentStore.DisableAggressiveCaching(database);

	/// <summary>
	/// Returns the inner store rather than this wrapper; the constructor has already initialized
	/// it.
	/// </summary>
	public IDocumentStore Initialize() => _documentStore.Initialize();
	
	public IAsyncDocumentSession OpenAsyncSession() => _documentStore.OpenAsyncSession();
	public IAsyncDocumentSession OpenAsyncSession(string database) => _documentStore.OpenAsyncSession(database);
	public IAsyncDocumentSession OpenAsyncSession(SessionOptions sessionOptions) => _documentStore.OpenAsyncSession(sessionOptions);
	
	public IDocumentSession OpenSession() => _documentStore.OpenSession();
	public IDocumentSession OpenSession(string database) => _documentStore.OpenSession(database);
	public IDocumentSession OpenSession(SessionOptions sessionOptions) => _documentStore.OpenSession(sessionOptions);
	public void ExecuteIndex(IAbstractIndexCreationTask task, string database = null) => _documentStore.ExecuteIndex(task, database);

	public void ExecuteIndexes(IEnumerable<IAbstractIndexCreationTask> tasks,
		string database = null) => _documentStore.ExecuteIndexes(tasks, database);

	public Task ExecuteIndexAsync(IAbstractIndexCreationTask task, string database = null,
		CancellationToken token = default) => _documentStore.ExecuteIndexAsync(task, database, token);
	public Task ExecuteIndexesAsync(IEnumerable<IAbstractIndexCreationTask> tasks, string database = null,
		CancellationToken token = default) => _documentStore.ExecuteIndexesAsync(tasks, database, token);

	public BulkInsertOperation BulkInsert(string database = null, CancellationToken token = default) => _documentStore.BulkInsert(database, token);

	public BulkInsertOperation BulkInsert(string database, BulkInsertOptions options,
		CancellationToken token = default) => _documentStore.BulkInsert(database, options, token);

	public BulkInsertOperation BulkInsert(BulkInsertOptions options, CancellationToken token = default) => _documentStore.BulkInsert(options, token);
	public RequestExecutor GetRequestExecutor(string database = null) => _documentStore.GetRequestExecutor(database);
	public IDisposable SetRequestTimeout(TimeSpan timeout, string database = null) => _documentStore.SetRequestTimeout(timeout, database);

	/// <summary>
	/// Disposes the inner store, so the wrapper owns its lifetime.
	/// </summary>
	public void Dispose() => _documentStore.Dispose();
}
