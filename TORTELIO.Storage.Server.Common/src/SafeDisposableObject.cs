using System;
namespace TORTELIO.Storage.Server.Common
{
    /// <summary>
    /// Represents safe disposable object with protection against multiple object dispose.
    /// </summary>
    public abstract class SafeDisposableObject : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the SafeDisposableObject class.
        /// </summary>
        protected SafeDisposableObject()
        {
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~SafeDisposableObject()
        {
            // The finalizer path passes false. Overrides must then leave other managed objects
            // alone, because they may already be finalized.
            Dispose(false);
        }

        /// <summary>
        /// Releases all resources used by the current instance of the SafeDisposableObject class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Skips the finalizer after a manual Dispose, so Dispose(false) never follows
            // Dispose(true).
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets a value indicating whether the object is disposed.
        /// </summary>
        protected bool Disposed { get; private set; }

        /// <summary>
        /// Throws an exception if this object was disposed.
        /// </summary>
        protected void ThroughtIfDisposed()
        {
            // Call this at the start of public members of derived types, so use after Dispose
            // fails at once.
            if (Disposed)
            {
                throw new ObjectDisposedException("Object already disposed");
            }
        }

        /// <summary>
        /// Releases all resources used by the current instance of the SafeDisposableObject class.
        /// </summary>
        /// <param name="disposing">
        /// Indicates value: true - Dispose called manually or by a user code; false - called by runtime from inside the destructor.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // This early return only guards the base body. Overrides must check Disposed
            // themselves before releasing anything.
            if (Disposed)
            {
                return;
            }

            // Set once and never reset.
            Disposed = true;
        }
    }
}
