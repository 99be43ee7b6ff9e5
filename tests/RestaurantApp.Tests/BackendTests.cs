using Backend;
using System;

namespace RestaurantApp.Tests
{
    /// <summary>
    /// A test against the back-end stand-in started for it: the loyalty client points at it and the
    /// host's key store is in memory.
    /// </summary>
    public abstract class BackendTests : IDisposable
    {
        protected readonly BackendServer Server = BackendServer.Start();
        protected readonly MemorySecureStorage Storage = new MemorySecureStorage();

        protected BackendTests()
        {
            SecureStorage.Current = Storage;
            Loyalty.Url = Server.Address;
        }

        public void Dispose()
        {
            Server.DisposeAsync().AsTask().Wait();
        }

        /// <summary>
        /// A manager of the stand-in's middleware, built as the app builds it.
        /// </summary>
        protected Manager NewManager()
        {
            return new WinRestBooking.WinRestBookingManager("app-key", "app-secret", Server.Address, 53, 1001, "YOUR_APP_SECRET");
        }
    }
}
