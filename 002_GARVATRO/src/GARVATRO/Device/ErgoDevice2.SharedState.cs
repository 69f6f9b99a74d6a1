namespace GARVATRO.Device
{
    public partial class ErgoDevice2
    {
        /// <summary>
        /// The state all ErgoDevice2 objects share; busy while one of them holds it.
        /// </summary>
        public class SharedState
        {
            public bool busy;
            public int count;
        }

        private static readonly SharedState shared = new SharedState();

        public ErgoDevice2()
        {
            lock (shared)
                shared.count++;
        }

        /// <summary>
        /// How many ErgoDevice2 objects share the state.
        /// </summary>
        private int ReadCount()
        {
            return shared.count;
        }

        private SharedState GetShared()
        {
            return shared;
        }

        private void ReleaseShared(SharedState state)
        {
            state.busy = false;
        }
    }
}
