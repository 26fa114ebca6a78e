using System;

namespace Brinevex.Pos.Core
{
    /// <summary>
    /// Data refused by the validators; the message holds every error, one a line.
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message)
            : base(message)
        { }
    }
}
