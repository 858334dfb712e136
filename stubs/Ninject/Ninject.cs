// Stand-in for the Ninject dependency injection library, which the package registry does not serve.
// A small working kernel with only the members that 001 (Main.cs, Ninject/NinjectConfigure.cs) calls:
// Bind<T>().ToSelf() / .ToMethod(ctx => ...), .InSingletonScope(), Get<T>() and constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ninject
{
	public interface IRequest
	{
		Type Service { get; }
		IRequest ParentRequest { get; }
	}

	public interface IContext
	{
		IRequest Request { get; }
	}

	public interface IBindingWhenInNamedWithOrOnSyntax<T>
	{
		void InSingletonScope();
	}

	public interface IBindingToSyntax<T>
	{
		IBindingWhenInNamedWithOrOnSyntax<T> ToSelf();
		IBindingWhenInNamedWithOrOnSyntax<T> ToMethod(Func<IContext, T> method);
	}

	public interface IKernel
	{
		IBindingToSyntax<T> Bind<T>();
		T Get<T>();
	}

	public class StandardKernel : IKernel
	{
		private class Request : IRequest, IContext
		{
			public Type Service { get; init; }
			public IRequest ParentRequest { get; init; }
			IRequest IContext.Request => this;
		}

		private class Binding
		{
			public Func<StandardKernel, Request, object> Create;
			public bool IsSingleton;
			public object Instance;
		}

		private class Binding<T> : Binding, IBindingToSyntax<T>, IBindingWhenInNamedWithOrOnSyntax<T>
		{

			public IBindingWhenInNamedWithOrOnSyntax<T> ToSelf()
			{
				Create = (kernel, request) => kernel.Construct(typeof(T), request);
				return this;
			}

			public IBindingWhenInNamedWithOrOnSyntax<T> ToMethod(Func<IContext, T> method)
			{
				Create = (kernel, request) => method(request);
				return this;
			}

			public void InSingletonScope() => IsSingleton = true;
		}

		private readonly Dictionary<Type, Binding> _bindings = new Dictionary<Type, Binding>();
		private readonly object _lock = new object();

		public IBindingToSyntax<T> Bind<T>()
		{
			var binding = new Binding<T>();
			// A second Bind for the same type replaces the first here; Ninject keeps both, and Get
			// then fails as ambiguous.
			_bindings[typeof(T)] = binding;
			return binding;
		}

		public T Get<T>() => (T)Resolve(typeof(T), null);

		private object Resolve(Type service, Request parent)
		{
			var request = new Request { Service = service, ParentRequest = parent };
			lock (_lock)
			{
				if (!_bindings.TryGetValue(service, out var binding))
				{
					if (service.IsAbstract || service.IsInterface)
						throw new InvalidOperationException($"No binding for {service.FullName}");
					return Construct(service, request);
				}
				if (!binding.IsSingleton) return binding.Create(this, request);
				return binding.Instance ??= binding.Create(this, request);
			}
		}

		private object Construct(Type type, Request request)
		{
			var constructor = type.GetConstructors()
				.OrderByDescending(c => c.GetParameters().Length)
				.First();
			var args = constructor.GetParameters().Select(p => Resolve(p.ParameterType, request)).ToArray();
			return constructor.Invoke(args);
		}
	}
}
