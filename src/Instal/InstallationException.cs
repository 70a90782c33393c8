/*
 * Exception type for installation failures, offering the three usual constructors: no message, a
 * message, or a message with an inner exception.
 */
using System;

namespace InstalatorCore.Instal
{
    public class InstallationException : Exception
    {
        public InstallationException()
        { }

        public InstallationException(string message) : base(message)
        { }

        public InstallationException(string message, Exception inner) : base(message, inner)
        { }
    }
}
