/*
 * Holds the items gathered for one connection, together with a timer and the time of the first
 * item. Disposing stops and releases the timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GraphConnector.Services.Sync
{
    internal class CollectionWindow<T>: IDisposable
    {
        public string ConnectionId { get; set; }

        public List<T> Items { get; set; }

        public Timer Timer { get; set; }

        public DateTime FirstItemAt { get; set; }

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. The timer is stopped with Change
        /// before it is disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                // Dispose managed resources
                if (Timer != null)
                {
                    Timer.Change(Timeout.Infinite, Timeout.Infinite); // Stop timer
                    Timer.Dispose();
                }
            }

            disposed = true;
        }
    }
}
