/*
 * One test for each job of the library, run through the container as the example builds it, then
 * the rules that the jobs rest on. Each test has a server URL of its own.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Lantenix.Common.Bus;
using Lantenix.Common.DomainDriven;
using Lantenix.Common.RavenDb.Example;
using Microsoft.FSharp.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Raven.Client.Documents;
using Xunit;

namespace Lantenix.Common.RavenDb.Tests;

public class JobTests
{
	/// <summary>
	/// A fresh Guid in the URL gives each test a server of its own, because stores pointed at the
	/// same URL share their documents. With no log given, TextWriter.Null discards the output.
	/// </summary>
	private static IContainer Build(TextWriter log = null, params RavenConverterProvider[] converterProviders) =>
		Program.Build(new Uri($"http://localhost:8080/{Guid.NewGuid()}"), log ?? TextWriter.Null, converterProviders);

	/// <summary>
	/// Every order gets the same placed time, and its lines hold the customer, so orders for
	/// different customers never compare equal.
	/// </summary>
	private static Order Order(string customer, int total) =>
		new(customer, total, new DateTime(2026, 12, 18, 9, 30, 0), ListModule.OfArray(new[] { "tea", customer }));

	/// <summary>
	/// Stores the documents in one session and gives the change vector each was saved with.
	/// </summary>
	private static async Task<string[]> Store(IContainer container, params object[] documents)
	{
		// Change vectors are read from this same session after saving, in the order the documents
		// were passed.
		using var session = container.Resolve<IDocumentStore>().OpenAsyncSession();
		foreach (var document in documents)
			await session.StoreAsync(document);
		await session.SaveChangesAsync();
		return documents.Select(session.Advanced.GetChangeVectorFor).ToArray();
	}

	/// <summary>
	/// A null collection means the collection named after T.
	/// </summary>
	private static async Task<T[]> Read<T>(IContainer container, string collection = null)
	{
		using var session = container.Resolve<IDocumentStore>().OpenAsyncSession();
		return (await session.Query<T>(collection).ToListAsync()).ToArray();
	}

	/// <summary>
	/// Stores C0 to C(count-1), each with a total equal to its index, so totals run 0, 1, 2 … in
	/// storing order.
	/// </summary>
	private static Task StoreOrders(IContainer container, int count) =>
		Store(container, Enumerable.Range(0, count).Select(index => (object)Order($"C{index}", index)).ToArray());

	[Fact]
	public void FSharpListIsWrittenAsArrayAndReadBack()
	{
		var json = JsonConvert.SerializeObject(ListModule.OfArray(new[] { 1, 2, 3 }), new FSharpListConverter());

		// The list is written as a plain JSON array.
		Assert.Equal("[1,2,3]", json);
		Assert.Equal(ListModule.OfArray(new[] { 1, 2, 3 }), JsonConvert.DeserializeObject<FSharpList<int>>(json, new FSharpListConverter()));
		// Null goes through both ways: written as null and read back as null.
		Assert.Equal("null", JsonConvert.SerializeObject((FSharpList<int>)null, new FSharpListConverter()));
		Assert.Null(JsonConvert.DeserializeObject<FSharpList<int>>("null", new FSharpListConverter()));
	}

	[Fact]
	public async Task DocumentWithFSharpListComesBackEqual()
	{
		using var container = Build();
		await Store(container, Order("Ann", 5));

		// Passes only through record equality; ETag is null on both sides because it is never
		// stored.
		Assert.Equal(new[] { Order("Ann", 5) }, await Read<Order>(container));
	}

	[Fact]
	public async Task ConverterOfAProviderIsUsedWhenWriting()
	{
		using var container = Build(null, new RavenConverterProvider(new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd" }));
		await Store(container, Order("Ann", 5));

		// The provider's yyyy-MM-dd format drops the time, so 09:30 on 18 December comes back as
		// midnight.
		Assert.Equal(new DateTime(2026, 12, 18), (await Read<Order>(container)).Single().Placed);
	}

	[Fact]
	public async Task DynamicObjectIsFiledInTheCollectionOfItsEventType()
	{
		using var container = Build();
		dynamic envelope = new ExpandoObject();
		envelope.Cargo = new Cargo(typeof(OrderPlaced), "Ann");
		await Store(container, envelope);

		var stored = await Read<JObject>(container, typeof(OrderPlaced).FullName);
		// The envelope keeps Cargo as a nested object, so its customer is found under
		// Cargo.Customer.
		Assert.Equal("Ann", stored.Single()["Cargo"]["Customer"]);
	}

	[Fact]
	public async Task FilteredQueryIsLoggedWithItsValue()
	{
		var log = new StringWriter();
		using var container = Build(log);
		var minimum = 10;
		using var session = container.Resolve<IDocumentStore>().OpenAsyncSession();

		await session.Query<Order>().Where(order => order.Total > minimum).ToListAsync();

		// The captured minimum appears as 10, and the owner shown is RavenDbDocumentStore.
		Assert.Contains("Debug RavenDbDocumentStore: Executing query: from 'Order'.Where(order => (order.Total > 10))", log.ToString());
	}

	[Fact]
	public void StoreIsRegisteredAsOneInstance()
	{
		using var container = Build();

		Assert.IsType<RavenDbDocumentStore>(container.Resolve<IDocumentStore>());
		Assert.Same(container.Resolve<IDocumentStore>(), container.Resolve<IDocumentStore>());
	}

	[Fact]
	public async Task QueryListGivesTheMappedItemsFromTheOffsetOn()
	{
		using var container = Build();
		await StoreOrders(container, 6);

		var customers = new QueryFactory<Order>(container.Resolve<IRavenSessionProvider>())
			.Create(orders => orders.Where(order => order.Total > 1).Select(order => order.Customer), 1);

		// Totals 0 to 5; over 1 leaves C2 to C5, and offset 1 skips C2, leaving 3.
		Assert.Equal(3, customers.Count);
		Assert.Equal(new[] { "C3", "C4", "C5" }, customers);
	}

	[Fact]
	public async Task QueryListIsEmptyWhenTheOffsetPassesTheEnd()
	{
		using var container = Build();
		await StoreOrders(container, 2);

		// Two orders and offset 3 give 0, not a negative count.
		var count = new QueryFactory<Order>(container.Resolve<IRavenSessionProvider>()).Create(orders => orders, 3).Count;

		Assert.Equal(0, count);
	}

	[Fact]
	public async Task QueryListReadsPastTheFirstPage()
	{
		using var container = Build();
		// 45 orders is more than one page, so items past the first page have to be fetched too.
		await StoreOrders(container, 45);

		var totals = new QueryFactory<Order>(container.Resolve<IRavenSessionProvider>()).Create(orders => orders.Select(order => order.Total));

		Assert.Equal(Enumerable.Range(0, 45), totals);
	}

	[Fact]
	public async Task TrackedPageCarriesTheETagOfEachDocument()
	{
		using var container = Build();
		var changeVectors = await Store(container, Order("Ann", 5), Order("Bob", 12), Order("Cid", 30), Order("Dee", 41));
		var sessionProvider = container.Resolve<IRavenSessionProvider>();

		var loader = new TrackingPageLoader<Order>(sessionProvider, new PredicateFilter<Order>(order => order.Total > 10));
		var page = loader.Load(1, 2);

		// Over 10 matches Bob, Cid and Dee, so 3; Load(1, 2) skips Bob and gives Cid and Dee,
		// whose change vectors are changeVectors[2..].
		Assert.Equal(3, loader.GetMaxItemCount());
		Assert.Equal(new[] { "Cid", "Dee" }, page.Select(order => order.Customer));
		Assert.Equal(changeVectors[2..], page.Select(order => order.ETag.ToString()));
		Assert.Equal(4, new TrackingPageLoader<Order>(sessionProvider, new NoFilter<Order>()).GetMaxItemCount());
	}

	[Fact]
	public async Task TrackedCountIsKeptOnceRead()
	{
		using var container = Build();
		await StoreOrders(container, 2);
		var loader = new TrackingPageLoader<Order>(container.Resolve<IRavenSessionProvider>(), new NoFilter<Order>());

		// The count is read once here; the third order stored after it does not change it.
		Assert.Equal(2, loader.GetMaxItemCount());
		await StoreOrders(container, 1);
		Assert.Equal(2, loader.GetMaxItemCount());
	}

	[Fact]
	public async Task RevisionUpdatedIsHandledAndOtherMessagesRefused()
	{
		using var container = Build();
		var handler = new RevisionEventhandler(container.Resolve<IRavenSessionProvider>());

		// Only the first call completes; the other two throw different exceptions for an Event and
		// for a plain Message.
		await handler.Handle(new RevisionUpdated<string, Order>());
		await Assert.ThrowsAsync<ArgumentException>(() => handler.Handle(new Event()));
		await Assert.ThrowsAsync<InvalidCastException>(() => handler.Handle(new Message()));
	}
}
