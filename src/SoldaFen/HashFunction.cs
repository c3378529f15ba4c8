/*
 * Computes checksums over a byte range: a one-byte XOR check character and a CRC-16 in either bit
 * order. The CRC runs either bit by bit from the polynomial, or byte by byte from a 256-entry
 * table made by GenerateCrc16LookupTable. Built with the same polynomial and bit order, the table
 * path gives the same result as the bitwise one.
 */
namespace SoldaFen
{
    internal static class HashFunction
    {
        /// <summary>
        /// XORs every byte in the range from offset up to offset + length; length 0 returns 0, and
        /// the bytes 0x01 and 0x03 give 0x02.
        /// </summary>
        public static byte CalculateBcc(byte[] data, int offset, int length)
        {
            byte crc = 0;
            for (int i = offset; i < offset + length; i++)
            {
                crc = (byte)(crc ^ data[i]);
            }
            return crc;
        }
        /// <summary>
        /// Each entry is the register after pushing index i through eight shift steps from zero:
        /// msbitFirst tests bit 15 and shifts left, otherwise it tests bit 0 and shifts right.
        /// </summary>
        public static ushort[] GenerateCrc16LookupTable(ushort polynominal, bool msbitFirst)
        {
            ushort[] table = new ushort[256];

            for (int i = 0; i < table.Length; i++)
            {
                int value = 0;
                if (msbitFirst)
                {
                    for (int bit = 0; bit < 8; bit++)
                    {
                        // i << (8 + bit) moves bit (7 − bit) of i to position 15, so the index is
                        // fed in most significant bit first.
                        value = ((value ^ (i << (8 + bit))) & 1 << 15) != 0 ? ((value << 1) ^ polynominal) : (value << 1);
                        value &= 0xFFFF;
                    }
                }
                else
                {
                    for (int bit = 0; bit < 8; bit++)
                    {
                        value = ((value ^ (i >> bit)) & 0x01) != 0 ? ((value >> 1) ^ polynominal) : (value >> 1);
                    }
                }
                table[i] = (ushort)value;
            }

            return table;
        }
        public static ushort CalculateCrc16(byte[] data, int offset, int length, int polynominal, bool msbitFirst, int preset)
        {
            int crc = (ushort)preset;
            // A negative length means the range runs to the end of data.
            if (length < 0) length = data.Length - offset;
            for (int i = offset; i < offset + length; i++)
            {
                if (msbitFirst)
                {
                    crc ^= (ushort)(data[i] << 8);
                    for (int j = 0; j < 8; j++)
                    {
                        // The mask keeps crc at 16 bits, so crc >> 15 is exactly the top bit.
                        crc = (crc >> 15 == 1 ? ((crc << 1) ^ polynominal) : (crc << 1)) & 0xFFFF;
                    }
                }
                else
                {
                    crc ^= data[i];
                    for (int j = 0; j < 8; j++)
                    {
                        crc = (crc & 1) == 1 ? (crc >> 1) ^ polynominal : crc >> 1;
                    }
                }

            }
            return (ushort)crc;
        }
        public static ushort CalculateCrc16(byte[] data, int offset, int length, ushort[] lookupTable, bool msbitFirst, int preset)
        {
            // A negative length gets no special handling here; the loop is skipped and the masked
            // preset is returned.
            int crc = preset & 0xFFFF;
            



            for (int i = offset; i < offset + length; i++)
            {
                if (msbitFirst)
                {
                    // crc >> 8 is at most 0xFF, so the index stays inside the 256-entry table.
                    crc = ((crc & 0xFF) << 8) ^ lookupTable[((crc >> 8) ^ (data[i] & 0xFF))];
                }
                else
                {
                    crc = lookupTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);

                }
            }

            return (ushort)crc;
        }
    }
}
