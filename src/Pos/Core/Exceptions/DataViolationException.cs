using System;

namespace Brinevex.Pos.Core.Exceptions
{
    /// <summary>
    /// A change would break the stored data's rules, for example deleting a row still in use.
    /// </summary>
    public class DataViolationException : Exception
    {
        public DataViolationException()
        {
        }

        public DataViolationException(string message) : base(message)
        {
        }
    }
}
