/*
 * Exposes a connection's open state as a read-only flag backed by a private field.
 */
namespace GARVATRO.Device
{
    public class Connection
    {
        private bool opened;

        public bool IsOpened
        {
            get { return this.opened; }
        }
    }
}
