/*
 * Stand-in for Lantenix.Common.Ioc, the maker's library, which is not served: the registration
 * calls of an IIocDefault, handed on to an Autofac ContainerBuilder.
 */
using Autofac;

namespace Lantenix.Common.Ioc;

public interface IIocDefault
{
	void Init(IRegister iocContainerRegister, string id);
}

public interface IRegister
{
	/// <summary>
	/// What is registered after this call resolves to a single instance.
	/// </summary>
	IRegister WithinSingletonScope();
	Registration<T> Register<T>() where T : notnull;
}

public class Registration<T>(AutofacRegister register) where T : notnull
{
	public IRegister RedirectTo<TImpl>() where TImpl : T => register.Add<T, TImpl>();
	public IRegister AsRoot() => register.Add<T, T>();
}

public class AutofacRegister(ContainerBuilder builder) : IRegister
{
	private bool _singleInstance;

	public IRegister WithinSingletonScope()
	{
		_singleInstance = true;
		return this;
	}

	public Registration<T> Register<T>() where T : notnull => new(this);

	internal IRegister Add<T, TImpl>() where T : notnull where TImpl : T
	{
		var registration = builder.RegisterType<TImpl>().As<T>();
		if (_singleInstance)
			registration.SingleInstance();
		return this;
	}
}
