// Stand-in for Prism.DryIoc.Forms (not served here): a small container with constructor injection,
// and the navigation registry (page names, page → view model).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism.Ioc
{
    internal sealed class PrismContainer : IContainerRegistry, IContainerProvider
    {
        sealed class Registration
        {
            public Type Implementation;
            public bool Singleton;
            public object Instance;
        }

        readonly Dictionary<Type, Registration> registrations = new Dictionary<Type, Registration>();
        readonly Dictionary<string, Type> pages = new Dictionary<string, Type>();
        readonly Dictionary<Type, Type> viewModels = new Dictionary<Type, Type>();

        public PrismContainer()
        {
            RegisterInstance<IContainerProvider>(this);
            RegisterInstance<IContainerRegistry>(this);
        }

        IContainerRegistry Add(Type from, Registration registration)
        {
            lock (registrations)
            {
                registrations[from] = registration;
            }
            return this;
        }

        public IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom => Add(typeof(TFrom), new Registration { Implementation = typeof(TTo) });

        public IContainerRegistry Register<T>() => Add(typeof(T), new Registration { Implementation = typeof(T) });

        public IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom => Add(typeof(TFrom), new Registration { Implementation = typeof(TTo), Singleton = true });

        public IContainerRegistry RegisterSingleton<T>() => Add(typeof(T), new Registration { Implementation = typeof(T), Singleton = true });

        public IContainerRegistry RegisterInstance<T>(T instance) => Add(typeof(T), new Registration { Implementation = typeof(T), Singleton = true, Instance = instance });

        public void RegisterForNavigation<TPage>(string name = null) where TPage : Page
        {
            lock (registrations)
            {
                pages[name ?? typeof(TPage).Name] = typeof(TPage);
            }
        }

        public void RegisterForNavigation<TPage, TViewModel>(string name = null) where TPage : Page where TViewModel : class
        {
            RegisterForNavigation<TPage>(name);
            lock (registrations)
            {
                viewModels[typeof(TPage)] = typeof(TViewModel);
            }
        }

        internal Type GetPageType(string name)
        {
            lock (registrations)
            {
                return pages.TryGetValue(name, out var type) ? type : null;
            }
        }

        internal string GetPageName(Type pageType)
        {
            lock (registrations)
            {
                return pages.FirstOrDefault(p => p.Value == pageType).Key;
            }
        }

        /// <summary>The registered view model, else by convention: X.Views.Page → X.ViewModels.PageViewModel in the page's assembly.</summary>
        internal Type GetViewModelType(Type viewType)
        {
            lock (registrations)
            {
                if (viewModels.TryGetValue(viewType, out var type))
                {
                    return type;
                }
            }
            var name = viewType.FullName.Replace(".Views.", ".ViewModels.");
            name += name.EndsWith("View") ? "Model" : "ViewModel";
            return viewType.Assembly.GetType(name);
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type) => Resolve(type, null);

        /// <summary>Resolves <paramref name="type"/>; a non-null <paramref name="navigationService"/> is handed to every INavigationService parameter (a page's view model gets the page's service).</summary>
        internal object Resolve(Type type, INavigationService navigationService)
        {
            if (navigationService != null && type == typeof(INavigationService))
            {
                return navigationService;
            }

            Registration registration;
            lock (registrations)
            {
                registrations.TryGetValue(type, out registration);
            }
            if (registration != null)
            {
                if (!registration.Singleton)
                {
                    return Create(registration.Implementation, navigationService);
                }
                lock (registration)
                {
                    return registration.Instance ?? (registration.Instance = Create(registration.Implementation, null));
                }
            }

            if (type == typeof(INavigationService))
            {
                return new PageNavigationService(this, null);
            }
            if (type.IsClass && !type.IsAbstract && !type.IsArray && type != typeof(string) && !type.ContainsGenericParameters
                && !typeof(Delegate).IsAssignableFrom(type))
            {
                return Create(type, navigationService);
            }
            throw new ContainerResolutionException(type, null);
        }

        /// <summary>Uses the public constructor with the most parameters that can all be resolved.</summary>
        object Create(Type type, INavigationService navigationService)
        {
            ContainerResolutionException failure = null;
            foreach (var constructor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var parameters = constructor.GetParameters();
                var arguments = new object[parameters.Length];
                try
                {
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        arguments[i] = ResolveParameter(parameters[i], navigationService);
                    }
                }
                catch (ContainerResolutionException ex)
                {
                    failure = ex;
                    continue;
                }

                try
                {
                    return constructor.Invoke(arguments);
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
            throw new ContainerResolutionException(type, failure);
        }

        object ResolveParameter(ParameterInfo parameter, INavigationService navigationService)
        {
            try
            {
                return Resolve(parameter.ParameterType, navigationService);
            }
            catch (ContainerResolutionException) when (parameter.HasDefaultValue)
            {
                return parameter.DefaultValue;
            }
        }
    }

    internal sealed class ContainerResolutionException : Exception
    {
        public ContainerResolutionException(Type type, Exception innerException)
            : base($"Unable to resolve {type.FullName}: it is not registered and can't be constructed."
                  + (innerException == null ? string.Empty : " " + innerException.Message), innerException)
        {
        }
    }
}
