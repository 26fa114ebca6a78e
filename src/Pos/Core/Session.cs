using System;
using System.Collections.Generic;

namespace Brinevex.Pos.Core
{
    /// <summary>
    /// State of the running point of sale: the business day and the objects the program sets, such as the
    /// logged-in user.
    /// </summary>
    public static class Session
    {
        private static readonly Dictionary<Type, object> values = new Dictionary<Type, object>();

        public static DateTime BusinessDay { get; set; } = DateTime.Today;

        public static T Get<T>()
        {
            return values.TryGetValue(typeof(T), out var value) ? (T)value : default(T);
        }

        public static void Set<T>(T value)
        {
            values[typeof(T)] = value;
        }
    }
}
