using Brinevex.Data;
using System;

namespace Brinevex.Networking.Data
{
    public class CounterRepository : Repository
    {
        /// <summary>
        /// Counters are keyed by Name; each name is expected to have one row.
        /// </summary>
        private static readonly string SELECT_COUNTER = "SELECT Value FROM Counter WHERE Name=@Name";
        private static readonly string INSERT_COUNTER = "INSERT INTO Counter (Name, Value) VALUES (@Name, @Value)";
        private static readonly string UPDATE_COUNTER = "UPDATE Counter SET [Value]=@Value WHERE [Name]=@Name";
        private static readonly string INCREMENT_COUNTER = "UPDATE Counter SET [Value]=[Value]+1 OUTPUT INSERTED.[Value] WHERE [Name]=@Name";

        public int GetValue(string name)
        {
            return Get<int>(SELECT_COUNTER, QueryParameter.Single("Name", name));
        }

        /// <summary>
        /// A null value stores 1, so calling SetCounter(name) starts or restarts a counter at 1; a
        /// missing row is inserted instead of updated.
        /// </summary>
        public void SetCounter(string name, int? value = null)
        {
            var queryParameters = new QueryParameter[]
            {
                new QueryParameter("Name", name),
                new QueryParameter("Value", value ?? 1)
            };

            var affected = Execute(UPDATE_COUNTER, queryParameters);
            if (affected == 0)
            {
                Execute(INSERT_COUNTER, queryParameters);
            }
        }

        /// <summary>
        /// Adds one in a single statement, so increments from several registers at once each get
        /// their own value: with a stored 41 this writes and returns 42. A missing counter starts at 1.
        /// </summary>
        internal int Increment(string name)
        {
            var value = Get<int?>(INCREMENT_COUNTER, QueryParameter.Single("Name", name));

            if (value == null)
            {
                value = 1;
                SetCounter(name, value);
            }

            return value.Value;
        }
    }
}
