/*
 * Exposes a connection count as a read-only property backed by a private integer field.
 */
namespace GARVATRO.Device
{
    public class ConnectionList
    {
        private int count;

        public int Count
        {
            get { return this.count; }
        }
    }
}
