using System;
using System.Threading;

namespace GARVATRO.Device
{
    /// <summary>
    /// The clock of the device interfaces: a background thread raises the trigger once every
    /// interval (in ms). WaitForTriggerAndBlock waits for the next trigger (at most two intervals)
    /// and then takes the block, which FreeBlock hands back, so the interfaces reach their devices
    /// one call at a time, paced by the trigger. After Dispose the thread stops and only the block
    /// is kept.
    /// </summary>
    public class TriggerThread : IDisposable
    {
        private readonly AutoResetEvent trigger = new AutoResetEvent(false);
        private readonly SemaphoreSlim block = new SemaphoreSlim(1, 1);
        private readonly Thread thread;
        private readonly int interval;
        private volatile bool stopped;

        /// <summary>
        /// Runs on the thread after each trigger: the factory's replay clock (Module1.ghost_tick).
        /// </summary>
        internal Action tick;

        public TriggerThread(int interval)
        {
            this.interval = interval;
            this.thread = new Thread(this.run) { IsBackground = true, Name = "TriggerThread" };
            this.thread.Start();
        }

        private void run()
        {
            while (!this.stopped)
            {
                Thread.Sleep(this.interval);
                this.trigger.Set();
                this.tick?.Invoke();
            }
        }

        public void WaitForTriggerAndBlock()
        {
            if (!this.stopped)
                this.trigger.WaitOne(this.interval * 2);
            this.block.Wait();
        }

        public void FreeBlock()
        {
            this.block.Release();
        }

        public void Dispose()
        {
            this.stopped = true;
            this.trigger.Set();
            this.thread.Join();
        }
    }
}
