/*
 * Turns the lines of an Intel HEX file into a list of contiguous memory segments. GetHexData walks
 * the lines in order, strips the leading colon and hands each line to GetLineData. GetLineData
 * decodes the byte pairs, checks the checksum and the length, and fills a HexRecord_t. Type 04
 * records set a shared upper base address, and type 00 records are appended to a working
 * seg_data_t. Each time the data stops being contiguous, a deep copy of that segment is added to
 * the caller's code_t. Every error is reported through the OutLog callback and fails the whole
 * parse.
 */
using System;
using System.Collections.Generic;
namespace OTA
{
    public class HEX_ANALYSE
    {
        /// <summary>
        /// Limit on completed segments: reaching 16 while another segment is starting aborts the
        /// parse.
        /// </summary>
        public static readonly int OTA_MAX_BLOCK = 16;
        public OutLog_FLOW OutLog;
        public HEX_ANALYSE(OutLog_FLOW outlog)
        {
            OutLog = outlog;
        }
        /// <summary>
        /// Holds one decoded record filled by GetLineData; len is copied from the record's one-byte
        /// count field.
        /// </summary>
        public class HexRecord_t
        {
            /// <summary>
            /// 该条记录 data 长度；2 字节；
            /// </summary>
            public UInt16 len;
            /// <summary>
            /// 该条记录起始地址；2 字节；
            /// </summary>
            public UInt32 address;
            /// <summary>
            /// 01：HEX 文件结尾 ；00：增长地址 ；02：基地址,3 地址被左移4 位 ；
            ///04：扩展线性基地址 实际地址被添加左移16 位移为顶层基地址 ；05:程序开始地址
            /// </summary>
            public byte type;
            /// <summary>
            /// 该条记录实际数据 ；0~255 字节 ；
            /// </summary>
            public List<byte> data;
            public HexRecord_t()
            {
                data = new List<byte>();
            }
        }
        /// <summary>
        /// Returns an empty string on success, otherwise an error message, in which case record
        /// stays an empty new instance; data_in must already be colon-free and even-length, which
        /// the caller checks.
        /// </summary>
        public string GetLineData(string data_in, out HexRecord_t record)
        {
            record = new HexRecord_t();
            //:020000040800F2
            //:020000040801F1
            byte[] temp = new byte[data_in.Length / 2];
            bool isHex = true;
            // Each two-character pair becomes one byte, and the first pair that fails to parse
            // stops the loop.
            for (int i = 0; i < data_in.Length; i += 2)
            {
                string str1 = data_in.Substring(i, 2);
                try
                {
                    byte b = Convert.ToByte(str1, 16);
                    temp[i / 2] = b;
                }
                catch
                {
                    isHex = false;
                }
                if (!isHex)
                {
                    break;
                }
            }
            if (!isHex)
            {
                return "行数据内容不是16进制错误 ";
            }
            int count = temp.Length;
            byte len = temp[0];
            UInt32 address = 0;
            address |= ((UInt32)temp[1]) << 8;
            address |= (UInt32)temp[2];
            byte type = temp[3];
            byte checksum = 0;
            // The checksum is the two's complement of the sum of all bytes but the last, e.g. for
            // 02 00 00 04 08 00 the sum is 0x0E and ~0x0E+1 gives 0xF2, matching the final byte.
            for (int i = 0; i < count - 1; i++)
            {
                checksum = (byte)(checksum + temp[i]);//C#不允许byte+int=byte,所以强行变换类型
            }
            checksum = (byte)((~checksum) + 1);
            if (checksum != temp[count - 1])
            {//校验和不通过
                return "行校验不通过错误 ";
            }
            // Five bytes are overhead (count, two address bytes, type, checksum), so 7 decoded
            // bytes must carry a count of 2.
            if (len != count - 5)
            {
                return "行数据长度与数据对不上 ";
            }
            record.address = address;
            record.type = type;
            record.len = len;
            // Copies only the payload, between the type byte and the checksum.
            for (int i = 4; i < count - 1; i++)
            {
                record.data.Add(temp[i]);
            }
            return "";
        }

        [Serializable]
        public class seg_data_t
        {
            public UInt32 addr;
            public UInt32 len;
            public List<byte> data;
            public seg_data_t()
            {
                data = new List<byte>();
            }
            /// <summary>
            /// 深度克隆
            /// </summary>
            public seg_data_t DeepClone()
            {
                seg_data_t copy = new seg_data_t();
                copy.addr = addr;
                copy.len = len;
                copy.data = data == null ? null : new List<byte>(data);
                return copy;
            }
        }

        [Serializable]
        public class code_t
        {
            public byte block_sum;
            public List<seg_data_t> block_data;
            public code_t()
            {
                block_data = new List<seg_data_t>();
            }
            /// <summary>
            /// 深度克隆
            /// </summary>
            public code_t DeepClone()
            {
                code_t copy = new code_t();
                copy.block_sum = block_sum;
                if (block_data == null)
                {
                    copy.block_data = null;
                }
                else
                {
                    foreach (seg_data_t seg in block_data)
                    {
                        copy.block_data.Add(seg == null ? null : seg.DeepClone());
                    }
                }
                return copy;
            }
        }
        /// <summary>
        /// 下一级函数返回false（bool），那么函数暂停
        ///文件中的线性地址偏移量，32bit的高16bit直接组成1Mbyte的访问空间，低16bit设为0，直接指定为当前行的起始地址，那么若高16bit有效时，低16bit无效；
        /// </summary>
        public bool GetHexData(string[] filedata, code_t hex_data)
        {
            UInt32 last_addr = 0;
            UInt32 base_addr = 0;
            UInt32 seg_sum = 0;
            UInt16 file_sum = 0;
            UInt32 file_addr = 0;
            bool base_addr_f = false;
            seg_data_t seg_data = new seg_data_t();
            UInt32 cur_line;
            for (cur_line = 0; cur_line < filedata.Length; cur_line++)
            {
                string cur_line_str = filedata[cur_line];
                // Spaces anywhere in the line are removed before the length checks.
                cur_line_str = cur_line_str.Replace(" ", "");
                if (cur_line_str.Length == 0)
                {
                    continue;
                }
                if (cur_line_str.StartsWith(":"))//升级文件中的行都是以":"作为一行的起始
                {
                    // Removes every colon in the line, not just the first.
                    cur_line_str = cur_line_str.Replace(":", "");
                }
                else
                {
                    OutLog(Convert.ToString(cur_line) + "行首字符不是:错误 ");
                    break;
                }
                int line_clen = cur_line_str.Length;//去掉起始字符后，一行数据的长度，非文本，实际数据要除以2
                // Five header-and-checksum bytes need at least 10 hex characters.
                if (line_clen < 10 || line_clen % 2 != 0)
                {
                    //开头五个字节，最少10个ASCII，因为是16进制文件，固然是偶数
                    OutLog(Convert.ToString(cur_line) + "行文本长度奇数错误 ");
                    break;
                }
                HexRecord_t record;
                string errinfo = GetLineData(cur_line_str, out record);
                if (errinfo.Length != 0)
                {
                    OutLog(Convert.ToString(cur_line) + errinfo);
                    break;
                }
                if (record.type == 4)
                {/* OFFSET ADDRESS 所在的type */
                    if (record.len != 2)
                    {
                        OutLog(Convert.ToString(cur_line) + "基地址错误 ");
                        break;
                    }
                    // The two data bytes form the upper half of a 32-bit address, e.g. 08 00 gives
                    // base_addr 0x08000000.
                    base_addr = ((UInt32)record.data[0]) << 8;
                    base_addr |= (UInt32)record.data[1];
                    base_addr <<= 16;
                    base_addr_f = true;
                    continue;
                }
                else if (record.type == 0)
                {
                    // base_addr_f marks the first data record after an 04 record; file_addr is
                    // only set here while it is still 0.
                    if (base_addr_f)
                    {
                        base_addr_f = false;
                        if (file_addr == 0)
                        {
                            /* 文件中的线性地址偏移量，32bit的高16bit直接组成1Mbyte的访问空间，
                            * 低16bit设为0，直接指定为当前行的起始地址，那么若高16bit有效时，低16bit无效；
                            */
                            file_addr = base_addr + record.address;
                        }
                    }
                    // A new segment starts whenever a record does not begin where the previous one
                    // ended. last_addr holds the full address, base included, so data under a new
                    // base always opens a new segment.
                    if (base_addr + record.address != last_addr)
                    {
                        // An empty working segment (at the start) is not flushed; only its start
                        // address is taken below.
                        if (seg_data.data.Count != 0)
                        {
                            seg_data.addr = file_addr;
                            seg_data.len = seg_sum;
                            // The working segment is reused and cleared, so a clone is stored
                            // instead.
                            hex_data.block_data.Add(seg_data.DeepClone());
                            file_sum += 1;
                            if (file_sum >= OTA_MAX_BLOCK)
                            {
                                OutLog(Convert.ToString(cur_line) + "文件段数超过 " + Convert.ToString(OTA_MAX_BLOCK));
                                // Breaking here leaves cur_line short of the end, which turns the
                                // result into failure.
                                break;
                            }
                            seg_sum = 0;
                            seg_data.data.Clear();
                        }
                        file_addr = base_addr + record.address;
                    }
                    for (int j = 0; j < record.len; j++)
                    {
                        seg_data.data.Add(record.data[j]);
                    }
                    seg_sum += record.len;
                    // For example, a record at 0x0000 with 16 bytes under base 0x08000000 sets
                    // last_addr to 0x08000010, so a record at 0x0010 continues the same segment.
                    last_addr = base_addr + record.address + record.len;
                }
            }
            bool status;
            // Reaching the end means no error break happened; the last open segment still has to
            // be flushed here.
            if (cur_line == filedata.Length)
            {
                if (seg_data.data.Count != 0)
                {
                    seg_data.addr = file_addr;
                    seg_data.len = seg_sum;
                    hex_data.block_data.Add(seg_data.DeepClone());
                    file_sum++;
                }
                // The count is stored as a byte; parsing has already stopped if it reached
                // OTA_MAX_BLOCK.
                hex_data.block_sum = (byte)file_sum;
                status = true;
            }
            else
            {
                // The specific line error has already been logged; this adds a general failure
                // message.
                OutLog("文件解析失败了 ");
                status = false;
            }
            return status;
        }
    }
}
