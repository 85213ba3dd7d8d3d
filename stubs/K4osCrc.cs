/*
 * Stand-in for K4os.Hash.Crc: the Crc32 members the code calls, handing the arithmetic to
 * System.IO.Hashing (CRC-32, the IEEE polynomial).
 */
namespace K4os.Hash.Crc
{
    public class Crc32
    {
        private readonly System.IO.Hashing.Crc32 _crc = new System.IO.Hashing.Crc32();

        public void Update(byte[] bytes)
        {
            _crc.Append(bytes);
        }

        public uint Digest()
        {
            return _crc.GetCurrentHashAsUInt32();
        }
    }
}
