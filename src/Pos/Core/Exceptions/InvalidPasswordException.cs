using System;

namespace Brinevex.Pos.Core.Exceptions
{
    /// <summary>
    /// The password is already used by another user.
    /// </summary>
    public class InvalidPasswordException : Exception
    {
    }
}
