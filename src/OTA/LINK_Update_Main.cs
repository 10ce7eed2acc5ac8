/*
 * Builds the program table that describes a parsed hex image for an upgrade, and serializes it
 * into a byte block with its own CRC. The constructor copies each hex block's address and length
 * into the segment list and computes a 16-bit CRC for each block. Versions, chip settings, baud
 * rate, program size and EEPROM address are not set here, so the caller must fill them on the
 * passed table first. Upgrade_AddTable then writes everything in a fixed order into a 1024-byte
 * buffer and exposes it through out_prog_table, which stays null until that call.
 */
using System;

namespace OTA
{
    public delegate void OutLog_FLOW(String strLog);

    public class UpgradeInfo
    {
        /// <summary>
        /// Address given to the serialized table; program data starts 2 KiB above it, i.e. at
        /// 0x08020800.
        /// </summary>
        public static readonly uint PROG_TABLE_ADDR = 0x08020000;

        public static readonly uint PROG_DATA_ADDR = (PROG_TABLE_ADDR + 2 * 1024);

        public class porg_info
        {
            public uint header;
            public uint timestamp;
            public uint sw_ver_client;
            public uint sw_ver_mfg;
            public uint chip_type;
            public uint connect_type;
            public uint func_sel;
            public uint chip_encrypt;
            public uint uart_baud;
            public uint prog_size;
            public uint eeprom_addr;
            public uint seg_num;
            public uint crc;
            /// <summary>
            /// Sized to the fixed maximum block count, so an image with more blocks makes the
            /// constructor's indexing throw.
            /// </summary>
            public Seg[] seg_table = new Seg[HEX_ANALYSE.OTA_MAX_BLOCK];
            public class Seg
            {
                public uint addr;
                public uint size;
                public byte[] data;
                public uint crc;
            }
        }

        porg_info m_prog_info;
        HEX_ANALYSE.code_t m_hex;
        /// <summary>
        /// Result of Upgrade_AddTable; its data is the shared info_buffer, so a later call rewrites
        /// the same array.
        /// </summary>
        public porg_info.Seg out_prog_table;
        byte[] info_buffer;



        public UpgradeInfo(HEX_ANALYSE.code_t hex, porg_info table)
        {
            this.m_hex = hex;
            this.m_prog_info = table;
            info_buffer = new byte[1024];
            m_prog_info.header = 0xa0b1c3d4;
            // Only the day of the month (1–31) is stored.
            m_prog_info.timestamp = (uint)DateTime.Now.Day;
            // seg_num comes from the hex parser's block count, and each index below it gets a
            // fresh segment.
            m_prog_info.seg_num = hex.block_sum;

            for (int i = 0; i < m_prog_info.seg_num; i++)
            {
                porg_info.Seg tempseg = new porg_info.Seg();
                tempseg.addr = hex.block_data[i].addr;
                tempseg.size = hex.block_data[i].len;
                //calc crc
                ushort calCrc = OTA_Protocol.Check_Crc16(hex.block_data[i].data.ToArray(), (int)(hex.block_data[i].len));
                // The CRC covers the first len bytes of the block's data.
                tempseg.crc = calCrc;

                m_prog_info.seg_table[i] = tempseg;

            }


        }
        /// <summary>
        /// Writes number as four bytes in BitConverter's host byte order (little-endian on usual
        /// PCs); ptr is passed by value, so callers advance their own offset by 4 after each call.
        /// </summary>
        static void SplitUintToBytes(uint number, ref byte[] buffer, uint ptr)
        {
            byte[] bytes = BitConverter.GetBytes(number);

            for (uint i = 0; i < 4; i++)
            {
                buffer[ptr] = bytes[i];
                ptr++;
            }
        }

        public void Upgrade_AddTable()
        {
            uint Addr = 0;

            SplitUintToBytes(m_prog_info.header, ref info_buffer, Addr);
            Addr += 4;
            SplitUintToBytes(m_prog_info.timestamp, ref info_buffer, Addr);
            Addr += 4;
            SplitUintToBytes(m_prog_info.sw_ver_client, ref info_buffer, Addr);
            Addr += 4;
            SplitUintToBytes(m_prog_info.sw_ver_mfg, ref info_buffer, Addr);
            Addr += 4;
            // Each of these four settings keeps only its low byte, which brings the offset from 16
            // to 20.
            info_buffer[Addr++] = (byte)m_prog_info.chip_type;
            info_buffer[Addr++] = (byte)m_prog_info.connect_type;
            info_buffer[Addr++] = (byte)m_prog_info.func_sel;
            info_buffer[Addr++] = (byte)m_prog_info.chip_encrypt;

            // Seven filler words of 0xff (bytes ff 00 00 00 each) fill offsets 20–47.
            for (int i = 0; i < 7; i++)
            {
                SplitUintToBytes(0xff, ref info_buffer, Addr);
                Addr += 4;
            }
            SplitUintToBytes(m_prog_info.uart_baud, ref info_buffer, Addr);
            Addr += 4;
            SplitUintToBytes(m_prog_info.prog_size, ref info_buffer, Addr);
            Addr += 4;
            SplitUintToBytes(m_prog_info.eeprom_addr, ref info_buffer, Addr);
            Addr += 4;
            // After seg_num the fixed header is 64 bytes long, and the segment entries start here.
            SplitUintToBytes(m_prog_info.seg_num, ref info_buffer, Addr);
            Addr += 4;

            // Each filled segment takes 12 bytes: address, size, CRC.
            for (uint i = 0; i < m_prog_info.seg_num; i++)
            {
                SplitUintToBytes(m_prog_info.seg_table[i].addr, ref info_buffer, Addr);
                Addr += 4;
                SplitUintToBytes(m_prog_info.seg_table[i].size, ref info_buffer, Addr);
                Addr += 4;
                SplitUintToBytes(m_prog_info.seg_table[i].crc, ref info_buffer, Addr);
                Addr += 4;
            }
            // Unused slots are zero-filled so the segment area always holds OTA_MAX_BLOCK entries;
            // for example, 3 segments are followed by OTA_MAX_BLOCK−3 zero entries, giving a total
            // size of 64 + 12·OTA_MAX_BLOCK + 4 bytes.
            for (uint i = 0; i < (HEX_ANALYSE.OTA_MAX_BLOCK - m_prog_info.seg_num); i++)
            {
                SplitUintToBytes(0, ref info_buffer, Addr);
                Addr += 4;
                SplitUintToBytes(0, ref info_buffer, Addr);
                Addr += 4;
                SplitUintToBytes(0, ref info_buffer, Addr);
                Addr += 4;
            }
            // The CRC covers every byte written so far; being 16-bit, it leaves the top two of its
            // four bytes zero.
            m_prog_info.crc = OTA_Protocol.Check_Crc16(info_buffer, (int)Addr);
            SplitUintToBytes(m_prog_info.crc, ref info_buffer, Addr);
            Addr += 4;

            out_prog_table = new porg_info.Seg();
            out_prog_table.data = info_buffer;
            out_prog_table.addr = PROG_TABLE_ADDR;
            out_prog_table.size = Addr;
            out_prog_table.crc = m_prog_info.crc;

        }








    }




}
