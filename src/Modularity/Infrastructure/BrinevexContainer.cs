using System;
using System.Collections.Generic;

namespace Brinevex.Modularity.Infrastructure
{
    /// <summary>
    /// The registry through which the program hands its services to the modules.
    /// </summary>
    public static class BrinevexContainer
    {
        private static readonly Dictionary<Type, object> registrations = new Dictionary<Type, object>();

        public static void Register<T>(T instance)
        {
            lock (registrations)
            {
                registrations[typeof(T)] = instance;
            }
        }

        /// <summary>
        /// The instance registered for <typeparamref name="T"/>, or null when none is.
        /// </summary>
        public static T Resolve<T>()
        {
            lock (registrations)
            {
                return registrations.TryGetValue(typeof(T), out var instance) ? (T)instance : default(T);
            }
        }
    }
}
