/*
 * Stand-in for the sessions and queries of the RavenDB 5.x client, which is not served here. A
 * session stores and reads the in-memory documents of its DocumentStore and remembers the change
 * vector of each entity it saved or loaded. A query is LINQ to objects over a collection's
 * documents; ToListAsync and CountAsync first build its operation and raise OnBeforeQuery with it.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Raven.Client.Documents.Session;

namespace Raven.Client.Documents
{
	public static class LinqExtensions
	{
		public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source, CancellationToken token = default) =>
			Task.FromResult(BeforeQuery(source).ToList());

		public static Task<int> CountAsync<T>(this IQueryable<T> source, CancellationToken token = default) =>
			Task.FromResult(BeforeQuery(source).Count());

		private static IQueryable<T> BeforeQuery<T>(IQueryable<T> source)
		{
			var text = new QueryText();
			var query = text.Visit(source.Expression).ToString();
			text.Session?.Store.BeforeQuery(text.Session, new BeforeQueryEventArgs(
				new DocumentQueryCustomization(new QueryOperation(query), text.Parameters)));
			return source;
		}
	}

	/// <summary>
	/// Writes a query as text: its collection first, and $p0, $p1, … where its values stand.
	/// </summary>
	internal class QueryText : ExpressionVisitor
	{
		internal readonly Parameters Parameters = new();
		internal DocumentSession Session;

		protected override Expression VisitConstant(ConstantExpression node)
		{
			if (node.Value is not IDocumentCollection collection)
				return Parameter(node.Value, node.Type);
			Session = collection.Session;
			return Expression.Parameter(node.Type, $"from '{collection.Name}'");
		}

		/// <summary>
		/// A captured variable is a value too.
		/// </summary>
		protected override Expression VisitMember(MemberExpression node) =>
			node is { Expression: ConstantExpression { Value: var target }, Member: FieldInfo field }
				? Parameter(field.GetValue(target), node.Type)
				: base.VisitMember(node);

		private ParameterExpression Parameter(object value, Type type)
		{
			var name = $"p{Parameters.Count}";
			Parameters[name] = value;
			return Expression.Parameter(type, $"${name}");
		}
	}

	internal interface IDocumentCollection
	{
		DocumentSession Session { get; }
		string Name { get; }
	}

	/// <summary>
	/// The root of a query: LINQ to objects over the collection's documents, read each time the
	/// query runs.
	/// </summary>
	internal class DocumentCollection<T>(DocumentSession session, string name)
		: EnumerableQuery<T>(session.Load<T>(name)), IDocumentCollection
	{
		public DocumentSession Session => session;
		public string Name => name;
	}
}

namespace Raven.Client.Documents.Session
{
	public interface IAsyncDocumentSession : IDisposable
	{
		IAsyncAdvancedSessionOperations Advanced { get; }
		Task StoreAsync(object entity, CancellationToken token = default);
		Task SaveChangesAsync(CancellationToken token = default);

		/// <summary>
		/// Queries the collection of T, or the one named.
		/// </summary>
		IQueryable<T> Query<T>(string collectionName = null);
	}

	public interface IAsyncAdvancedSessionOperations
	{
		string GetChangeVectorFor<T>(T instance);
	}

	public interface IDocumentSession : IDisposable;

	public class SessionOptions;

	internal class DocumentSession(DocumentStore store) : IAsyncDocumentSession, IAsyncAdvancedSessionOperations, IDocumentSession
	{
		/// <summary>
		/// The id and change vector of the document each entity was stored to or loaded from.
		/// </summary>
		private readonly Dictionary<object, (string Id, string ChangeVector)> _documents = new(ReferenceEqualityComparer.Instance);
		private readonly HashSet<object> _stored = new(ReferenceEqualityComparer.Instance);

		internal DocumentStore Store => store;
		public IAsyncAdvancedSessionOperations Advanced => this;

		public string GetChangeVectorFor<T>(T instance) =>
			_documents.TryGetValue(instance, out var document) ? document.ChangeVector : null;

		public Task StoreAsync(object entity, CancellationToken token = default)
		{
			_documents.TryAdd(entity, default);
			_stored.Add(entity);
			return Task.CompletedTask;
		}

		/// <summary>
		/// A dynamic object goes to the collection that the conventions name for it, any other to
		/// the collection of its type.
		/// </summary>
		public Task SaveChangesAsync(CancellationToken token = default)
		{
			foreach (var entity in _stored)
			{
				var json = new StringWriter();
				store.Serializer.Serialize(json, entity);
				var collection = entity is IDynamicMetaObjectProvider
					? store.Conventions.FindCollectionNameForDynamic(entity)
					: entity.GetType().Name;
				_documents[entity] = store.Documents.Put(_documents[entity].Id, collection, json.ToString());
			}
			_stored.Clear();
			return Task.CompletedTask;
		}

		public IQueryable<T> Query<T>(string collectionName = null) => new DocumentCollection<T>(this, collectionName ?? typeof(T).Name);

		internal IEnumerable<T> Load<T>(string collection)
		{
			foreach (var (id, json, changeVector) in store.Documents.In(collection))
			{
				var entity = store.Serializer.Deserialize<T>(new JsonTextReader(new StringReader(json)));
				_documents[entity] = (id, changeVector);
				yield return entity;
			}
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// What a query sends to the server: its text.
	/// </summary>
	public class QueryOperation(string query)
	{
		public override string ToString() => query;
	}

	public class DocumentQueryCustomization(QueryOperation queryOperation, Parameters queryParameters)
	{
		internal Parameters QueryParameters = queryParameters;
		public QueryOperation QueryOperation => queryOperation;
		public override string ToString() => queryOperation.ToString();
	}

	public class BeforeQueryEventArgs(DocumentQueryCustomization queryCustomization) : EventArgs
	{
		public DocumentQueryCustomization QueryCustomization => queryCustomization;
	}

	public class BeforeStoreEventArgs : EventArgs;
	public class AfterSaveChangesEventArgs : EventArgs;
	public class BeforeDeleteEventArgs : EventArgs;
	public class SessionCreatedEventArgs : EventArgs;
	public class BeforeConversionToDocumentEventArgs : EventArgs;
	public class AfterConversionToDocumentEventArgs : EventArgs;
	public class BeforeConversionToEntityEventArgs : EventArgs;
	public class AfterConversionToEntityEventArgs : EventArgs;
	public class SessionDisposingEventArgs : EventArgs;
}
