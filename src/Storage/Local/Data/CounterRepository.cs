/*
 * Keeps named long counters in the Counter table, reading a value by name and writing it back with
 * INSERT OR REPLACE.
 */
using Brinevex.Data.SQLite;
using System;
using System.Linq;

namespace Brinevex.Storage.Local.Data
{
    public class CounterRepository : Repository
    {
        private static readonly string SELECT_COUNTER = "SELECT Value FROM Counter WHERE Name=:Name";
        private static readonly string UPDATE_COUNTER = "INSERT OR REPLACE INTO Counter (Name, Value) VALUES (:Name, :Value)";

        public long GetValue(string name )
        {
            return Get<long>(SELECT_COUNTER, SQLiteQueryParameter.Single("Name", name) );    
        }

        /// <summary>
        /// Resets counter.
        /// </summary>
        /// <param name="name">Counter name.</param>
        /// <param name="value">Value.</param>
        public void SetCounter(string name, long? value = null)
        {
            // A null value stores 1, so SetCounter(name) called with no value sets the counter to
            // 1.
            Execute(UPDATE_COUNTER,
                new SQLiteQueryParameter("Name", name),
                new SQLiteQueryParameter("Value", (value ?? 1))
            );
        }

        /// <summary>
        /// Increment counter value.
        /// </summary>
        /// <param name="name"></param>
        /// <returns>New counter value.</returns>
        internal long Increment(string name)
        {
            // Reads and then writes in two separate calls: a counter at 41 is stored and returned
            // as 42.
            var value = this.GetValue(name);

            value++;

            this.SetCounter(name, value);

            return value;
        }
    }
}
