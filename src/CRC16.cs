/*
 * Computes a 16-bit CRC with polynomial 0x1021, initial value 0 and bits taken most-significant
 * first, using a lookup table built in the constructor.
 */
using System;
using System.Text;

namespace DownloadFirmware
{
    class Crc16
    {
        const ushort polynomial = 0x1021;
        ushort[] table = new ushort[256];

        public Crc16()
        {
            ushort value;
            ushort temp;
            ushort i, j;
            // Each entry is the remainder left after byte i, placed in the high byte, is shifted
            // through eight polynomial steps.
            for (i = 0; i < 256; ++i)
            {
                temp = 0;
                value = (ushort)(i << 8);
                for (j = 0; j < 8; ++j)
                {
                    if (((temp ^ value) & 0x8000) != 0)
                        temp = (ushort)((temp << 1) ^ polynomial);
                    else
                        temp <<= 1;
                    value <<= 1;
                }
                table[i] = temp;
            }
        }

        public ushort ComputeChecksum(byte[] bytes, int len)
        {
            ushort crc = 0;
            for (int i = 0; i < len ; ++i)
            {
                // The high byte of crc XOR the data byte selects the entry, which is XORed with
                // the low byte shifted up; only the first len bytes are read.
                crc = (ushort)((table[(byte)(((crc >> 8) & 0xff) ^ bytes[i])]) ^ ((crc << 8) & 0xff00));
            }
            return crc;
        }

        public byte[] ComputeChecksumBytes(byte[] bytes, int len)
        {
            ushort crc = ComputeChecksum(bytes, len);
            return BitConverter.GetBytes(crc);
        }
    }
}
