/*
 * Packet extends Kermit and exposes its data and payload byte arrays through getters.
 */
namespace PELLERIX.BrilaNo
{
    public partial class Packet : Kermit
    {
        private byte[] data;
        private byte[] payload;

        public byte[] Data
        {
            get { return this.data; }
        }

        public byte[] Payload
        {
            get { return this.payload; }
        }
    }
}
