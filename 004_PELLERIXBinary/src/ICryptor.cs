namespace PELLERIX.Binary
{
    /// <summary>
    /// Encrypts and decrypts the body of a BinMsgIOV4 message (all bytes after the 6-byte header).
    /// The library holds only this interface: the caller hands its implementation in through
    /// BinMsgIOV4.Cryptor. The result may be longer or shorter than the input (padding).
    /// </summary>
    public interface ICryptor
    {
        byte[] encrypt(byte[] data, int offset, int count);

        byte[] decrypt(byte[] data, int offset, int count);
    }
}
