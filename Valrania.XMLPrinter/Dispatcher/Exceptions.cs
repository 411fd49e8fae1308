/*
 * Defines three dispatcher exceptions: two wrap an inner exception under a fixed message, and the
 * third carries neither a message nor a cause.
 */
using System;

namespace Valrania.XMLPrinter.Dispatcher
{
    class LogException : Exception {
        internal LogException(Exception inner)
            : base("Can't process log error files", inner) {
        }
    }

    class DispatcherAlreadyRunningException : Exception
    {
        public DispatcherAlreadyRunningException() : base() {
        }
    }

    class DispatcherException : Exception {
        internal DispatcherException(Exception inner) : base("XML Printer Dispatcher failed to start", inner) {
        }
    }
}
