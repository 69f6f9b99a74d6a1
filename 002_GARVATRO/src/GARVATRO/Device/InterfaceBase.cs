namespace GARVATRO.Device
{
    /// <summary>
    /// Base for device interfaces that may share a trigger thread; with no thread set, the trigger
    /// calls do nothing.
    /// </summary>
    public class InterfaceBase
    {
        TriggerThread tthread;

        #region Protecteds

        /// <summary>
        /// Sets the trigger thread used by this interface.
        /// </summary>
        protected void initialize(TriggerThread tthread)
        {
            this.tthread = tthread;
        }

        /// <summary>
        /// Waits for the trigger and blocks.
        /// </summary>
        protected void waitTrigger()
        {
            // Until initialize is called, waiting returns at once instead of blocking.
            if(this.tthread != null)
            {
                this.tthread.WaitForTriggerAndBlock();
            }            
        }

        /// <summary>
        /// Frees the block of the trigger thread.
        /// </summary>
        protected void freeTrigger()
        {
            // With no trigger thread, freeing is skipped, so it is harmless to call before
            // initialize.
            if(this.tthread != null)
            {
                this.tthread.FreeBlock();
            }
        }
        #endregion
    }
}
