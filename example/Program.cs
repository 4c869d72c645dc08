/*
 * The library's one example. It plays the library's caller and the IoC container that loads it:
 * it registers the store through RavenDbDefaultStore, stores and reads documents, pages through
 * queries and hands revision events to the handler, printing what each job gives back.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Lantenix.Common.Bus;
using Lantenix.Common.DomainDriven;
using Lantenix.Common.Ioc;
using Lantenix.Common.Logging;
using Lantenix.Common.RavenDb.IocDefaults;
using Microsoft.FSharp.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Raven.Client.Documents;
using Raven.Client.Documents.Session;

namespace Lantenix.Common.RavenDb.Example;

/// <summary>
/// Implements the library's IRavenDbLocation; Build registers it as an instance, so the URL given
/// to Build is the one that instance carries.
/// </summary>
public record Location(Uri Url) : IRavenDbLocation;

/// <summary>
/// Implements the library's IRavenSessionProvider for the jobs that take one (QueryFactory,
/// TrackingPageLoader, RevisionEventhandler); Build registers the type, so Autofac hands in the
/// IDocumentStore that the library's defaults registered.
/// </summary>
public class SessionProvider(IDocumentStore store) : IRavenSessionProvider
{
	/// <summary>
	/// Every call opens a new session on the same store; nothing here disposes it, so that is left
	/// to whoever calls.
	/// </summary>
	public IAsyncDocumentSession OpenSession() => store.OpenAsyncSession();
}

/// <summary>
/// A positional record, so two orders are equal when every property matches; FSharpList compares by
/// items, which is why a read-back order can equal a new one.
/// </summary>
public record Order(string Customer, int Total, DateTime Placed, FSharpList<string> Lines) : ICanSetETag<Order>
{
	/// <summary>
	/// Kept out of the stored JSON, so a document never carries its own ETag; the tracked-page test
	/// finds it equal to the change vector the session saved.
	/// </summary>
	[JsonIgnore]
	public ETag ETag { get; init; }

	/// <summary>
	/// Gives a copy with the ETag set and leaves the original unchanged.
	/// </summary>
	public Order WithETag(ETag eTag) => this with { ETag = eTag };
}

/// <summary>
/// Carries no data; its FullName names the collection that the dynamic envelope is read back from.
/// </summary>
public record OrderPlaced;

/// <summary>
/// EventType holds a Type rather than a name; the envelope holding this Cargo is later found in the
/// collection named by typeof(OrderPlaced).FullName.
/// </summary>
public record Cargo(Type EventType, string Customer);

public static class Program
{
	/// <summary>
	/// The container as the caller builds it: the library's defaults, then the caller's location,
	/// log, converters and session provider.
	/// </summary>
	public static IContainer Build(Uri url, TextWriter log, params RavenConverterProvider[] converterProviders)
	{
		var builder = new ContainerBuilder();
		// The defaults go in first, so the caller's registrations are added after them.
		new RavenDbDefaultStore().Init(new AutofacRegister(builder), "raven");
		builder.RegisterInstance<IRavenDbLocation>(new Location(url));
		builder.RegisterInstance<ILog>(new TextWriterLog(log));
		// Each provider is its own instance registration; with none passed, none is added.
		foreach (var converterProvider in converterProviders)
			builder.RegisterInstance(converterProvider);
		builder.RegisterType<SessionProvider>().As<IRavenSessionProvider>();
		return builder.Build();
	}

	/// <summary>
	/// The jobs run as 1, 3, 2, 4, 5, 6 because job 2 needs the store that job 3 resolves.
	/// </summary>
	public static async Task Main()
	{
		// Job 1: F# lists in JSON.
		var json = JsonConvert.SerializeObject(ListModule.OfArray(new[] { 1, 2, 3 }), new FSharpListConverter());
		var list = JsonConvert.DeserializeObject<FSharpList<int>>(json, new FSharpListConverter());
		Console.WriteLine($"1. F# list written as {json}, read back as {list}");

		// Job 3: registration.
		using var container = Build(new Uri("http://localhost:8080"), Console.Out,
			new RavenConverterProvider(new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd" }));
		var store = container.Resolve<IDocumentStore>();
		// Prints True: the tests check that two resolves give the same instance.
		Console.WriteLine($"3. IDocumentStore resolves to {store.GetType().Name}, the same one twice: {ReferenceEquals(store, container.Resolve<IDocumentStore>())}");

		// Job 2: the document store.
		using (var session = store.OpenAsyncSession())
		{
			// Stored in this order Ann, Bob, Cid, Dee; the server keeps them in that order, and
			// jobs 4 and 5 count positions from it.
			foreach (var (customer, total) in new[] { ("Ann", 5), ("Bob", 12), ("Cid", 30), ("Dee", 41) })
				await session.StoreAsync(new Order(customer, total, new DateTime(2026, 12, 18, 9, 30, 0), ListModule.OfArray(new[] { "tea", "cake" })));
			dynamic envelope = new ExpandoObject();
			envelope.Cargo = new Cargo(typeof(OrderPlaced), "Bob");
			await session.StoreAsync(envelope);
			// Nothing reaches the server before this call; StoreAsync only marks the entities.
			await session.SaveChangesAsync();
		}
		using (var session = store.OpenAsyncSession())
		{
			// A captured local rather than a constant; the tests expect the logged query to show
			// it as its value, order.Total > 10.
			var minimum = 10;
			// Gives Bob 12, Cid 30 and Dee 41, with Ann dropped. The date converter writes only
			// yyyy-MM-dd, so 09:30 comes back as 2026-12-18T00:00:00.
			foreach (var order in await session.Query<Order>().Where(order => order.Total > minimum).ToListAsync())
				Console.WriteLine($"2. Read back {order.Customer}: {order.Total}, placed {order.Placed:s}, lines {order.Lines}");
			var collection = typeof(OrderPlaced).FullName;
			// Read as JObject because the envelope was stored from an ExpandoObject and has no
			// class of its own to map to.
			foreach (var envelope in await session.Query<JObject>(collection).ToListAsync())
				Console.WriteLine($"2. In collection {collection}: {envelope.ToString(Formatting.None)}");
		}

		// Job 4: query lists.
		var sessionProvider = container.Resolve<IRavenSessionProvider>();
		// Totals over 10 give Bob, Cid and Dee; offset 1 skips Bob, so this prints 2: Cid, Dee.
		var customers = new QueryFactory<Order>(sessionProvider).Create(orders => orders.Where(order => order.Total > 10).Select(order => order.Customer), 1);
		Console.WriteLine($"4. Customers over 10 from the second on: {customers.Count}: {string.Join(", ", customers)}");
		// Offset 10 is past the four orders, so the count is 0.
		Console.WriteLine($"4. From the tenth on: {new QueryFactory<Order>(sessionProvider).Create(orders => orders, 10).Count}");

		// Job 5: tracked pages.
		foreach (var filter in new IFilter<Order>[] { new PredicateFilter<Order>(order => order.Total > 20), new NoFilter<Order>() })
		{
			// Load(1, 2) starts at index 1. Over 20 leaves Cid and Dee, so the page is Dee alone.
			// With no filter the count is 4 and the page is Bob and Cid, each with its change
			// vector as ETag.
			var loader = new TrackingPageLoader<Order>(sessionProvider, filter);
			var page = loader.Load(1, 2);
			Console.WriteLine($"5. {filter.GetType().Name}: {loader.GetMaxItemCount()} orders; page 1-2: {string.Join(", ", page.Select(order => $"{order.Customer} (ETag {order.ETag})"))}");
		}

		// Job 6: revision events, with the example as the bus.
		var handler = new RevisionEventhandler(sessionProvider);
		// Completes without throwing.
		await handler.Handle(new RevisionUpdated<string, Order>());
		Console.WriteLine("6. RevisionUpdated<string, Order> handled");
		// An Event that is not a RevisionUpdated is refused with ArgumentException.
		try { await handler.Handle(new Event()); }
		catch (ArgumentException e) { Console.WriteLine($"6. Another event refused: {e.GetType().Name}"); }
		// A Message that is not an Event is refused with InvalidCastException instead.
		try { await handler.Handle(new Message()); }
		catch (InvalidCastException e) { Console.WriteLine($"6. A message that is no event refused: {e.GetType().Name}"); }
	}
}
