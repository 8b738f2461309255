// Stand-in for the host application (Maps / Perseus): the system lock service (one job at a time on the instrument).
using System;
using System.Threading;

namespace Maps.Plugins.Interfaces.Services
{
    public class SystemLockService : ISystemLockService
    {
        /// <summary>Takes a Monitor lock on the object; disposing the result releases it (on the same thread).</summary>
        public IDisposable Lock(object lockObject)
        {
            if (lockObject == null)
            {
                throw new ArgumentNullException(nameof(lockObject));
            }

            Monitor.Enter(lockObject);
            return new Releaser(lockObject);
        }

        private sealed class Releaser : IDisposable
        {
            private object lockObject;

            public Releaser(object lockObject)
            {
                this.lockObject = lockObject;
            }

            public void Dispose()
            {
                var held = Interlocked.Exchange(ref lockObject, null);
                if (held != null)
                {
                    Monitor.Exit(held);
                }
            }
        }
    }
}
