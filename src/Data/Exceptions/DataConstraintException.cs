using System;

namespace Brinevex.Data.Exceptions
{
    /// <summary>
    /// Raised when a statement violates a foreign-key constraint.
    /// </summary>
    public class DataConstraintException : Exception
    {
        public DataConstraintException(string message, Exception innerException = null)
            : base(message, innerException)
        { }
    }
}
