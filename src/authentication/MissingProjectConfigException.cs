/*
 * Plain exception type deriving from Exception, adding no members; its constructors forward an
 * optional message and inner exception.
 */
using System;

namespace Launcher.authentication
{
    public class MissingProjectConfigException : Exception
    {
        public MissingProjectConfigException() { }
        public MissingProjectConfigException(string message) : base(message) { }
        public MissingProjectConfigException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
