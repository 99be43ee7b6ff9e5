/*
 * Declares a callback type that takes one EventArgs argument and returns nothing.
 */
using System;

namespace Logging
{
    public delegate void LogEventHandler(EventArgs args);
}
