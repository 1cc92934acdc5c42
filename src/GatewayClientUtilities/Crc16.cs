using System;

namespace GatewayClientUtilities
{
    /// <summary>
    /// CRC-16/ARC (reflected polynomial 0xA001, initial value 0) over data that is given in blocks.
    /// One instance keeps its place in the data: ComputeChecksumFirst starts at the beginning and each
    /// ComputeChecksumNext goes on where the previous call stopped.
    /// </summary>
    public class Crc16
    {
        private int prvOffset = 0;

        public int ComputeChecksumFirst(byte[] data, int length)
        {
            prvOffset = 0;
            return ComputeChecksumNext(0, data, length);
        }

        public int ComputeChecksumNext(int checksum, byte[] data, int length)
        {
            int crc = checksum;
            int end = prvOffset + length;
            for (; prvOffset < end; prvOffset++)
            {
                crc ^= data[prvOffset];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return crc;
        }
    }
}
