namespace BravaRex.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Unity;

    /// <summary>
    /// The process-wide dependency container (Unity). Named registrations come back from TryResolveAll,
    /// the unnamed one from Resolve.
    /// </summary>
    public static class IoC
    {
        private static IUnityContainer container = new UnityContainer();

        /// <summary>
        /// Starts over with an empty container.
        /// </summary>
        public static void Reset()
        {
            container = new UnityContainer();
        }

        public static T Resolve<T>()
        {
            return container.Resolve<T>();
        }

        public static T Resolve<T>(string name)
        {
            return container.Resolve<T>(name);
        }

        public static void RegisterInstance<T>(T instance)
        {
            container.RegisterInstance<T>(instance);
        }

        public static void RegisterInstance<T>(string name, T instance)
        {
            container.RegisterInstance<T>(name, instance);
        }

        public static void RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            container.RegisterSingleton<TFrom, TTo>();
        }

        public static void RegisterSingleton(Type from, Type to)
        {
            container.RegisterSingleton(from, to);
        }

        /// <summary>
        /// Resolves every named registration of T; an empty sequence where there is none or one fails.
        /// </summary>
        public static IEnumerable<T> TryResolveAll<T>()
        {
            try
            {
                return container.ResolveAll<T>().ToList();
            }
            catch (ResolutionFailedException e)
            {
                Log.LogError(e, "Resolving all " + typeof(T).Name + " failed");
                return Enumerable.Empty<T>();
            }
        }
    }
}
