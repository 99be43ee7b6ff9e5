/*
 * Keeps the current span wrapper for each asynchronous flow. The abstract provider defines get and
 * set, and the simple provider stores the wrapper in one static AsyncLocal that all its instances
 * share.
 */
using System.Threading;

namespace Logging.Models
{
    public abstract class LogContextProvider
    {
        protected LogContextProvider()
        {
            ;
        }

        public abstract LogSpanWrapper GetCurrentSpanWrapper();

        public abstract void SetCurrentSpanWrapper(LogSpanWrapper spanWrapper);

    }

    public class SimpleLogContextProvider : LogContextProvider
    {
        /// <summary>
        /// A value set inside an awaited method flows into code it calls, but the caller does not
        /// see it after that method returns.
        /// </summary>
        private static AsyncLocal<LogSpanWrapper> CurrentLogSpanWrapper = new AsyncLocal<LogSpanWrapper>();


        public override LogSpanWrapper GetCurrentSpanWrapper()
        {
            return CurrentLogSpanWrapper.Value;
        }

        public override void SetCurrentSpanWrapper(LogSpanWrapper spanWrapper)
        {
            CurrentLogSpanWrapper.Value = spanWrapper;
        }
    }
}
