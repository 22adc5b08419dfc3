/*
 * Computes a configurable CRC (width, polynomial, initial value, input and output reflection,
 * final XOR) one byte at a time, most significant bit first, in the Reg field. A caller calls
 * Initialize, passes each byte to ComputeNext, then reads GetChecksum. The constructor also loads
 * Init, so a fresh instance is ready without Initialize.
 */
using System;

namespace Checksum
{
    class CRC
    {
        public int Size { get; }
        public uint Poly { get; }
        public uint Init { get; }
        public bool Refin { get; }
        public bool Refout { get; }
        public uint Xorout { get; }

        private uint Reg;

        public CRC(int size, uint poly, uint init, bool refin, bool refout, uint xorout)
        {
            this.Size = size;
            this.Poly = poly;
            this.Init = init;
            this.Refin = refin;
            this.Refout = refout;
            this.Xorout = xorout;

            this.Reg = init;
        }

        private uint BITMASK(int X)
        {
            return (uint)1 << X;
        }

        /// <summary>
        /// Reverses the low nbits of val and leaves higher bits as they were: 0x01 over 8 bits
        /// becomes 0x80.
        /// </summary>
        private uint Reflect(uint val, int nbits)
        {
            uint retval = val;
            for (int i = 0; i < nbits; i++) 
            {
                if ((retval & 1) != 0) val |= BITMASK(nbits - 1 - i);
                else val &= ~BITMASK(nbits - 1 - i);
                retval >>= 1;
            }
            return val;
        }

        private uint SizeMask(int size)
        {
            // Builds a mask of the low size bits without shifting by size itself, so size 32 gives
            // 0xFFFFFFFF where 1 << 32 would give 1 in C#.
            return ((((uint)1 << (size - 1))) - 1) << 1 | 1;
        }

        public void ComputeNext(byte _byte)
        {
            // The byte is aligned under the register's top bit, for example shifted left by 8 for
            // a 16-bit CRC.
            this.Reg = this.Reg ^ ((this.Refin ? this.Reflect(_byte, 8) : _byte) << (this.Size - 8));
            uint topbit = BITMASK(this.Size - 1);
            for (int ii = 0; ii < 8; ++ii)
            {
                if ((this.Reg & topbit) != 0)
                {
                    this.Reg = (this.Reg << 1) ^ this.Poly;
                } 
                else
                {
                    this.Reg <<= 1;
                }
                this.Reg = this.Reg & this.SizeMask(this.Size);
            }
        }

        public UInt32 GetChecksum()
        {
            if (this.Refout)
            {
                return this.Xorout ^ Reflect(this.Reg, this.Size);
            }
            else
            {
                return this.Reg ^ this.Xorout;
            }
        }
        public void Initialize() { this.Reg = this.Init; }
    }
}
