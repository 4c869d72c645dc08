/*
 * In singleton scope, makes IDocumentStore resolve to RavenDbDocumentStore and also registers
 * DocumentStore, which that wrapper's constructor takes.
 */
using Lantenix.Common.Ioc;
using Raven.Client.Documents;

namespace Lantenix.Common.RavenDb.IocDefaults;

public class RavenDbDefaultStore : IIocDefault
{
	public void Init(IRegister iocContainerRegister, string id)
		=> iocContainerRegister.WithinSingletonScope().Register<IDocumentStore>()
			.RedirectTo<RavenDbDocumentStore>()
			.Register<DocumentStore>()
			.AsRoot();
}
