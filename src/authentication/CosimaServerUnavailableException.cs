/*
 * Plain exception type deriving from Exception with no members of its own; its three constructors
 * pass an optional message and inner exception to the base.
 */
using System;

namespace Launcher.authentication
{
    public class CosimaServerUnavailableException : Exception
    {
        public CosimaServerUnavailableException() { }
        public CosimaServerUnavailableException(string message) : base(message) { }
        public CosimaServerUnavailableException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
