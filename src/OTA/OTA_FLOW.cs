/*
 * Drives a firmware update of a connected device over the framed link of OTA_Protocol: a link
 * handshake, then a flash erase block by block, a chunked flash write and a finish command, plus a
 * separate flash read-back that dumps the bytes to the log. OTA_Handle is the single tick entry
 * point. Every call runs Handle_Connect and then the handler for work_step, and every timeout
 * counts these calls rather than time. Replies come in through receiveProtocolData, which only
 * decodes fields and raises an isRx flag in the matching state object; the handler consumes that
 * flag on a later tick. Callers start work by setting cmd_connect_start, cmd_connect_stop or
 * cmd_start, and read progress from percent and failures from Err.
 */
using System;
namespace OTA
{
    public class OTA_FLOW
    {
        /// <summary>
        /// Command codes sit in the low six bits of the first payload byte. receiveProtocolData
        /// masks with 0x3F, and treats a reply with bit 7 set as an error reported by the device.
        /// </summary>
        public static readonly byte CMD_ACTION = 0x3f;
        public static readonly byte CMD_FLASH_ERASE = 0x21;
        public static readonly byte CMD_FLASH_WRITE = 0x11;
        public static readonly byte CMD_FLASH_READ = 0x10;
        /// <summary>
        /// Action codes travel as the two bytes after CMD_ACTION, high byte first, so
        /// ACTION_CONNECT goes out as 3F AA BB.
        /// </summary>
        public static readonly UInt16 ACTION_CONNECT = 0xAABB;
        public static readonly UInt16 ACTION_FINISH = 0XCCDD;
        /// <summary>
        /// OTA_MAX_BLOCK sizes the erase address and length tables, and an image with more blocks
        /// fails in Handle_Erase. DATA_SECTION_MAX_LEN is the largest chunk per write or read
        /// request and the size of their data buffers.
        /// </summary>
        public static readonly byte OTA_MAX_BLOCK = 16;
        public static readonly int DATA_SECTION_MAX_LEN = 512;

        public OTA_Protocol mProtocol;
        public OutLog_FLOW OutLog;
        public send_data_cb SendData;

        public HEX_ANALYSE.code_t mOTA_data;


        /// <summary>
        /// Link state for Handle_Connect. isWork means the handshake or keep-alive loop is running,
        /// and isLink that the device has answered. tick counts calls since the last send or reply.
        /// Over_Time and Send_Flag together count keep-alives sent without an answer.
        /// </summary>
        public class conn_t
        {
            public bool isLink = false;
            public bool isWork = false;
            public UInt16 tick = 0;
            public UInt16 Over_Time = 0;
            public bool Send_Flag = false;
        }
        /// <summary>
        /// One-shot request flags, cleared by Handle_Connect on the next tick. conn_IsLink is a
        /// copy of conn.isLink, refreshed on every tick for readers outside the state machine.
        /// </summary>
        public bool cmd_connect_start = false;
        public bool cmd_connect_stop = false;
        public bool conn_IsLink = false;
        public conn_t conn= new conn_t(); 

     

        /// <summary>
        /// States of OTA_Handle. The normal path is IDLE, FLASH_ERASE, FLASH_WRITE, FINISH and back
        /// to IDLE. A timeout or a bad block count goes through FAIL. FLASH_READ returns to IDLE by
        /// itself, both on completion and on timeout.
        /// </summary>
        public enum ota_step_t
        {
            OTA_IDLE,
            OTA_FLASH_ERASE,
            OTA_FLASH_WRITE,
            OTA_FLASH_READ,
            OTA_FINISH,
            OTA_FAIL,
        }
        /// <summary>
        /// cmd_start is honoured only in OTA_IDLE and only while the link is up; until both hold it
        /// stays set. percent is the shared 0 to 100 progress of whichever phase is running.
        /// </summary>
        public bool  cmd_start=false;
        public uint percent =0;
        /// <summary>
        /// addr and len hold each block's range, taken when erasing starts. block is the index of
        /// the block whose erase is awaiting confirmation, and addr_rx is the address echoed by the
        /// device.
        /// </summary>
        public class erase_t
        {
            public bool start = false;
            public bool isRx = false;
            public int tick = 0;
            public int block_sum = 0;
            public int block = 0;
            public UInt32[] addr = new UInt32[OTA_MAX_BLOCK];
            public UInt32[] len = new UInt32[OTA_MAX_BLOCK];

            public UInt32 addr_rx = 0;
        }
        private erase_t erase =new erase_t();

        /// <summary>
        /// offset is the next byte to send within the current block. addr and len describe the
        /// chunk last sent, with len after padding, and both must equal the echoed addr_rx and
        /// len_rx before the next chunk goes out.
        /// </summary>
        public class write_t 
        { 
            public bool isRx = false;
            public bool start = false;
            public int tick = 0;

            public HEX_ANALYSE.code_t code = new HEX_ANALYSE.code_t();
            public UInt32 offset = 0;
            public int block = 0;
            public UInt32 addr = 0;
            public UInt32 len = 0;
            public byte[] data = new byte[DATA_SECTION_MAX_LEN];

            public UInt32 addr_rx = 0;
            public UInt32 len_rx = 0;
            public int ret = 0;
        }
        private write_t write = new write_t();

        /// <summary>
        /// result becomes true once the device confirms the finish action; this class only ever
        /// sets it.
        /// </summary>
        public class finish_t
        {
            public bool start = false;
            public bool isRx = false;
            public int tick = 0;

            public UInt32 ret = 0;
            public bool result = false;
        }
        public  finish_t finish = new finish_t();

        /// <summary>
        /// offset_tx counts bytes requested from the range in code, and offset_rx counts bytes
        /// received. Received bytes are appended to code.data.
        /// </summary>
        public class read_t
        {
            public bool isRx = false;
            public bool start = false;
            public int tick = 0;

            public HEX_ANALYSE.seg_data_t code = new HEX_ANALYSE.seg_data_t();
            public UInt32 offset_tx = 0;
            public UInt32 offset_rx = 0;
            public UInt32 addr = 0;
            public UInt32 len = 0;
            public byte[] data = new byte[DATA_SECTION_MAX_LEN];

            public UInt32 addr_rx = 0;
            public UInt32 len_rx = 0;
            public byte[] data_rx = new byte[DATA_SECTION_MAX_LEN];
        }
        public read_t read = new read_t();

        public ota_step_t work_step = ota_step_t.OTA_IDLE;

        /// <summary>
        /// Both flags are only set by this class, never cleared here.
        /// </summary>
        public class Err_t
        {
            public bool Connect_Err = false;
            public bool DownLoad_Err = false;
        }
        public Err_t Err = new Err_t();

        /// <summary>
        /// The protocol object gets receiveProtocolData as its callback, so every frame it decodes
        /// comes back here. send_data is kept and also handed to it as the transport.
        /// </summary>
        public OTA_FLOW(OutLog_FLOW outlog, send_data_cb send_data,HEX_ANALYSE.code_t OTA_data)
        {
            OutLog = outlog;
            SendData = send_data;

            mOTA_data = OTA_data;

            mProtocol = new OTA_Protocol(send_data, receiveProtocolData);
        }

        /// <summary>
        /// Decodes a reply payload and only records it: each branch stores the fields and sets the
        /// state's isRx flag for the handler's next tick. Multi-byte addresses and lengths are
        /// little-endian, so bytes 00 80 00 08 after the command give 0x08008000. Each command is
        /// accepted only at its exact length (a read reply needs more than 7 bytes); anything else
        /// is logged.
        /// </summary>
        public void receiveProtocolData(byte[] buff, int len)
        {
            byte cmd = (byte)(buff[0] & 0x3F);

            // Bit 7 marks a reply the device reports as failed, and such a payload is not decoded.
            if ((buff[0] & 0x80) != 0)
            {
                OutLog("下位机回复指令错误!!");
            }
            else
            {               
                if (cmd == CMD_ACTION && len == 3)
                {
                    // Action codes are big-endian, unlike addresses: bytes AA BB give 0xAABB.
                    UInt16 action = (UInt16)((buff[1] << 8) | buff[2]);
                    

                    if (action == ACTION_CONNECT)
                    {
                        conn.tick = 0;
                        // The first connect reply marks the link up. Every reply, the first one
                        // included, counts as a keep-alive answer and resets the missed-reply count.
                        if (conn.isLink==false)
                        {                           
                            OutLog("联机成功啦！");
                            conn.isLink = true;
                        }
                        conn.Send_Flag = false;
                        conn.Over_Time = 0;
                        
                    }
                    else if(action == ACTION_FINISH)
                    { 
                        // ret is kept for Handle_Finish, which checks it before accepting
                        // completion.
                        finish.isRx = true;
                        finish.ret = action;
                    }
                }
                else if (cmd == CMD_FLASH_ERASE && len==5)
                {
                    erase.isRx = true;
                    erase.addr_rx = ((UInt32)buff[4] << 24) | ((UInt32)buff[3] << 16) | ((UInt32)buff[2] << 8) | buff[1];
                }
                else if (cmd == CMD_FLASH_WRITE && len==8)
                {
                    
                    write.isRx = true;
                    write.addr_rx = ((UInt32)buff[4] << 24) | ((UInt32)buff[3] << 16) | ((UInt32)buff[2] << 8) | buff[1];
                    // Write reply layout: the command, a 4-byte address, a 2-byte length, then one
                    // result byte kept in ret.
                    write.len_rx = (UInt32)((buff[6] << 8) | buff[5]);
                    write.ret = buff[7];
                }
                else if (cmd == CMD_FLASH_READ && len > 7)
                {

                    read.isRx = true;
                    read.addr_rx = ((UInt32)buff[4] << 24) | ((UInt32)buff[3] << 16) | ((UInt32)buff[2] << 8) | buff[1];
                    read.len_rx = (UInt32)((buff[6] << 8) | buff[5]);
                    // Data starts after the 7-byte header. Handle_Read takes only read.len bytes
                    // from data_rx, and only after checking that read.len equals len_rx.
                    Array.Copy(buff, 7, read.data_rx, 0, buff.Length - 7);
                }
                else
                {
                    OutLog("收到错误操作指令！！");
                }
            }
        }

        ~OTA_FLOW()
        {

        }

        /// <summary>
        /// One tick of the whole state machine. Handle_Connect runs first on every tick, so connect
        /// requests are served in any state, and the keep-alive loop stops as soon as work_step
        /// leaves OTA_IDLE.
        /// </summary>
        public void OTA_Handle()
        {
            Handle_Connect();
            switch (work_step)
            {
                
                case ota_step_t.OTA_IDLE:
                    if (cmd_start && conn.isLink)
                    {
                        // The erase phase is entered with erase.start set, so Handle_Erase loads
                        // the block table and sends the first request on its first call.
                        work_step = ota_step_t.OTA_FLASH_ERASE;
                        cmd_start = false;

                        erase.start = true;

                        percent = 0;
                    }
                    break;
                case ota_step_t.OTA_FLASH_ERASE:
                    Handle_Erase();
                    break;
                case ota_step_t.OTA_FLASH_WRITE:
                    Handle_Write();
                    break;
                case ota_step_t.OTA_FLASH_READ:
                    Handle_Read();
                    break;
                case ota_step_t.OTA_FINISH:
                    Handle_Finish();
                    break;
                case ota_step_t.OTA_FAIL:
                    Handle_Fail();
                    break;


                default:
                    work_step= ota_step_t.OTA_IDLE;                  
                    break;


            }


        }
        /// <summary>
        /// While isWork is set, sends a connect action every 10 ticks until the device answers or
        /// 1000 ticks pass. Once linked, it sends a keep-alive every 200 ticks, counted from the
        /// last reply or send. Stop and start requests reset the link.
        /// </summary>
        public void Handle_Connect()
        {
            if (cmd_connect_start ==true)
            {
                cmd_connect_start = false;
                conn.tick = 0;
                conn.isWork = true;
                conn.isLink = false;
            }

            if (cmd_connect_stop == true)
            {
                cmd_connect_stop = false;
                conn.tick = 0;
                conn.isWork = false;
                conn.isLink = false;
            }
            conn_IsLink = conn.isLink;

            // After this, no connect or keep-alive frames are sent until a new cmd_connect_start
            // sets isWork again, and isLink keeps its last value.
            if (work_step != ota_step_t.OTA_IDLE)
            {
                conn.isWork = false;
            }

            if (conn.isWork)
            {                
               
                conn.tick++;

                // The 1000-tick limit applies only before the first reply. After that, a lost link
                // is detected by missed keep-alives.
                if(conn.tick>1000 && conn.isLink ==false)
                {
                    conn.isWork = false;
                    conn.isLink = false;
                    conn.tick = 0;

                    OutLog("联机超时，请检查！");
                    
                    Err.Connect_Err = true;
                }
               
                // Every connect reply and every keep-alive sent zero conn.tick, so while replies
                // keep coming, each keep-alive goes out 200 ticks after the previous one.
                if (conn.isLink && conn.tick % 200 == 0 && conn.tick > 0)
                {
                    // Over_Time is reset only by a connect reply. With Send_Flag true and two
                    // keep-alives sent without an answer, the else branch declares the link lost.
                    if (conn.Send_Flag ==false || conn.Over_Time < 2)
                    {
                        conn.Over_Time++;
                        conn.tick = 0;
                        byte[] temp = new byte[3];
                        temp[0] = CMD_ACTION;
                        temp[1] = (byte)(ACTION_CONNECT >> 8);
                        temp[2] = (byte)(ACTION_CONNECT);

                        mProtocol.Data_Send(temp, 3);
               
                        conn.Send_Flag = true;
                    }
                    else
                    {                        
                        conn.tick = 0;
                        conn.isWork = false;
                        conn.isLink = false;

                        OutLog("联机通信中断，请检查！");

                        Err.Connect_Err = true;
                    }
                }
                else if (conn.isLink ==false && conn.tick % 10 == 0 && conn.tick > 0)
                {             
                    // Before the link is up, a connect request goes out at ticks 10, 20 and so on
                    // up to 1000, which makes 100 attempts before the timeout at tick 1001.
                    byte[] temp = new byte[3];
                    temp[0] = CMD_ACTION;
                    temp[1] = (byte)(ACTION_CONNECT >> 8);
                    temp[2] = (byte)(ACTION_CONNECT);

                    mProtocol.Data_Send(temp, 3);
                }

               

               

               
                // While connecting, progress is tick over the 1000-tick limit, so tick 350 gives
                // 35. While linked, tick restarts at every reply or send, so the value stays below
                // 20.
                percent = (uint)((conn.tick * 100)/1000);

                if (percent>100)
                {
                    percent = 100;
                }
            }
            else {

                conn.tick = 0;
            }

        }

        /// <summary>
        /// Erases one block at a time. A request for block i goes out, and only a reply echoing
        /// block i's address moves on to the next block; after the last block, control passes to
        /// FLASH_WRITE. Without a reply, the request is repeated at 1000 ticks and the update fails
        /// at 2000.
        /// </summary>
        public void Handle_Erase()
        {          
            bool Send_Flag = false;

            if (erase.start)
            {
                erase.start = false;
                erase.isRx = false;
                erase.tick = 0;
                erase.block = 0;
                erase.block_sum = mOTA_data.block_sum;
                // The tables hold OTA_MAX_BLOCK entries, so a larger block count is refused before
                // anything is copied.
                if (erase.block_sum> OTA_MAX_BLOCK)
                {
                    OutLog("升级程序的块数目错误");
                    work_step = ota_step_t.OTA_FAIL;
                    return;
                }
                for(int i=0;i< erase.block_sum;i++)
                {
                    erase.addr[i] = mOTA_data.block_data[i].addr;
                    erase.len[i] = mOTA_data.block_data[i].len;
                }
                Send_Flag = true;
                OutLog("开始擦除程序");
            }

            if (erase.isRx)
            {
                erase.isRx = false;

                // Only the current block's address counts as confirmation; erase replies carry no
                // length.
                if ( erase.addr_rx == erase.addr[erase.block])
                {
                    erase.tick = 0;
                    erase.block++;
                    if(erase.block >= erase.block_sum)
                    {
                        work_step = ota_step_t.OTA_FLASH_WRITE;
                        // write.start makes Handle_Write initialise itself on its first call.
                        write.start = true;
                        OutLog("flash擦除完成");
                        
                    }
                    else
                    {
                        Send_Flag = true;
                        OutLog("继续擦除");
                    }

                }
                else
                {
                   
                    // A wrong address is only logged. The tick is not reset, so the same request
                    // goes out again at the next 1000-tick retry.
                    OutLog("flash擦除地址反馈错误");
                }
            }
            else
            {
                erase.tick++;
                // Timeout and retry count only ticks with no reply received, and tick restarts at
                // each confirmed block.
                if (erase.tick >= 2000)
                {
                    work_step = ota_step_t.OTA_FAIL;
                }
                if (erase.tick % 1000 == 0 && erase.tick > 0)
                {
                    Send_Flag = true;
                }

            }

            

            if (Send_Flag)
            {                
                UInt32 addr = erase.addr[erase.block];
                UInt32 len = erase.len[erase.block];
                // Erase request: the command byte, then the address and the length as 4
                // little-endian bytes each, 9 bytes in all.
                byte[] temp = new byte[1+8];
                temp[0] = CMD_FLASH_ERASE;
                temp[1] = (byte)(addr);
                temp[2] = (byte)(addr >> 8);
                temp[3] = (byte)(addr >> 16);
                temp[4] = (byte)(addr >> 24);
                temp[5] = (byte)(len);
                temp[6] = (byte)(len >> 8);
                temp[7] = (byte)(len >> 16);
                temp[8] = (byte)(len >> 24);
                mProtocol.Data_Send(temp, 9);
               
            }
        }

        /// <summary>
        /// Sends the current block in chunks of at most DATA_SECTION_MAX_LEN bytes. Each next chunk
        /// goes out only after the device echoes the address and padded length of the previous one.
        /// After all blocks it passes to OTA_FINISH. Timeouts work as in Handle_Erase, and a retry
        /// resends the same chunk unchanged from write.data.
        /// </summary>
        public void Handle_Write()
        {         
            bool Send_Flag = false;
           
            if (write.start)
            {
                write.start = false;
                // With isRx set and addr, len, addr_rx and len_rx all zero, the reply check below
                // passes once without a real reply, which sends the first chunk of block 0 in this
                // same call.
                write.isRx = true;
                write.block = 0;
                write.offset = 0;
                write.addr = 0;
                write.addr_rx = 0;
                write.len = 0;
                write.len_rx = 0;
                write.tick = 0;
               
                write.code = mOTA_data.DeepClone();
              
                OutLog("开始更新程序");
              
            }

            if (write.isRx)
            {
                write.isRx = false;

                
                if ( write.addr_rx == write.addr && write.len_rx == write.len)
                {
                    // The previous chunk ended the block, so either finish or move to the next
                    // block. The following if sends the next block's first chunk in the same call.
                    if (write.offset>=write.code.block_data[write.block].len)
                    {
                        if (write.block + 1 >= write.code.block_sum)
                        {
                            work_step = ota_step_t.OTA_FINISH;
                            finish.start = true;
                            OutLog("下载数据完成");
                        }
                        else
                        {
                            write.block++;
                            write.offset = 0;
                            OutLog("继续下载下一块");
                        }
                    }
                    if (write.offset < write.code.block_data[write.block].len)
                    {
                        // The chunk length is DATA_SECTION_MAX_LEN or what is left of the block,
                        // so a 1301-byte block goes out as 512, 512 and 277 bytes.
                        UInt32 len = write.offset + (UInt32)DATA_SECTION_MAX_LEN;
                        if (len <= write.code.block_data[write.block].len)
                        {
                            len = (UInt32)DATA_SECTION_MAX_LEN;
                        }
                        else
                        {
                            len = write.code.block_data[write.block].len - write.offset;
                        }
                        write.len = len;
                        write.addr = write.code.block_data[write.block].addr + write.offset;
                        // Prefilling with 0xFF makes the padding bytes added below 0xFF.
                        for (int i = 0; i < DATA_SECTION_MAX_LEN; i++)
                        {
                            write.data[i] = 0xff;
                        }

                        for (UInt32 i = 0; i < write.len; i++)
                        {
                            write.data[i] = write.code.block_data[write.block].data[(int)(write.offset + i)];
                        }
                        // offset advances by the real data length, taken before padding, so
                        // padding never skips image bytes.
                        write.offset += write.len;

                        // The sent length is rounded up to a multiple of 4: 277 leaves 1 and
                        // becomes 280. The padded value stays in write.len, and the reply's len_rx
                        // must match it.
                        UInt16 yushu = (UInt16)(len % 4);

                        if (yushu != 0)
                        {
                            len = (UInt32)(len + (4 - yushu));
                            write.len = len;
                        }


                        write.tick = 0;
                        Send_Flag = true;
                    }
                   
                }
                else
                {
                    OutLog("flash写地址反馈错误");
                }

            }
            else
            {
                write.tick++;
                if (write.tick >= 2000)
                {
                    work_step = ota_step_t.OTA_FAIL;
                }
                if (write.tick % 1000 == 0 && write.tick > 0)
                {
                    Send_Flag = true;
                    OutLog("继续尝试下载");
                }

            }

            if (Send_Flag)
            {
                UInt32 addr = write.addr;
                UInt32 len = write.len;
                // Write request: the command, a 4-byte little-endian address, a 2-byte
                // little-endian length, then len data bytes. That is at most 519 bytes, within the
                // protocol's payload limit.
                byte[] temp = new byte[1 + 4 + 2+len];
                temp[0] = CMD_FLASH_WRITE;
                temp[1] = (byte)(addr);
                temp[2] = (byte)(addr >> 8);
                temp[3] = (byte)(addr >> 16);
                temp[4] = (byte)(addr >> 24);
                temp[5] = (byte)(len);
                temp[6] = (byte)(len >> 8);
                for(int i=0;i<len;i++)
                {
                    temp[ 7 + i] = write.data[i];
                }

                mProtocol.Data_Send(temp, (UInt16)temp.Length);

               
            }

            // Progress is per block: 1024 bytes of a 1301-byte block gives 78, and it restarts at
            // 0 for each new block.
            UInt32 current = write.offset;
            UInt32 all = write.code.block_data[write.block].len;

            if (current == 0 || all == 0)
            {
                percent = 0;
            }
            else
            {
                percent = (current * 100) / all;
                if(percent>100) { percent = 100; }
            }
        }

        /// <summary>
        /// Reads read.code.len bytes starting at read.code.addr, in requests of at most
        /// DATA_SECTION_MAX_LEN bytes, and appends each echoed reply to read.code.data. At the end
        /// it logs the address, the length and a hex dump and returns to OTA_IDLE. A timeout also
        /// returns to OTA_IDLE rather than OTA_FAIL.
        /// </summary>
        public void Handle_Read()
        {
            bool Send_Flag = false;

            if (read.start)
            {
                read.start = false;
                // As in Handle_Write, the zeroed fields let the first pass of the reply check send
                // the first request without a reply. That pass appends nothing, because read.len
                // is 0. With read.code.len at 0, the read completes at once.
                read.isRx = true;
                read.offset_rx = 0;
                read.offset_tx = 0;
                read.addr = 0;
                read.addr_rx = 0;
                read.len = 0;
                read.len_rx = 0;
                read.tick = 0;

                read.code.data.Clear();               

                OutLog("开始读取内存数据");

            }

            if (read.isRx)
            {
                read.isRx = false;

                
                if ( read.addr_rx == read.addr && read.len_rx == read.len)
                {
                    for (UInt16 i=0;i<read.len;i++)
                    {
                        read.code.data.Add(read.data_rx[i]);
                    }
                    read.offset_rx += read.len;
                    // offset_tx already covers everything requested, so reaching the length here
                    // means this reply carried the last piece.
                    if (read.offset_tx >= read.code.len)
                    {
                        
                        work_step = ota_step_t.OTA_IDLE;
                        OutLog("读取数据完成");

                        string tempstr = null;
                        for (int i = 0; i < read.code.len;i++){                                            
                            
                            // Each byte becomes two uppercase hex digits and a space, so bytes 0A
                            // and FF give 0A FF followed by a space.
                            tempstr += (read.code.data[i].ToString("X2"));
                            tempstr += (" ");
                    }
                    // Convert.ToString with base 16 prints lowercase hex without leading zeros.
                    OutLog("读到的数据地址是 0x" + Convert.ToString(read.code.addr, 16));
                    OutLog("读到的数据长度是 : " + Convert.ToString(read.code.len) + "byte");
                    OutLog("读到的16进制数据 : " + tempstr);
                }
                    if (read.offset_tx < read.code.len)
                    {
                        // Same chunking as for writing, but without padding: a 600-byte range is
                        // read as 512 bytes, then 88.
                        UInt32 len = read.offset_tx + (UInt32)DATA_SECTION_MAX_LEN;
                        if (len <= read.code.len)
                        {
                            len = (UInt32)DATA_SECTION_MAX_LEN;
                        }
                        else
                        {
                            len = read.code.len - read.offset_tx;
                        }
                        read.addr = read.code.addr + read.offset_tx;
                        read.len = len;


                        // offset_tx advances when a request is sent, offset_rx only when its reply
                        // matches.
                        read.offset_tx += read.len;

                        read.tick = 0;
                        Send_Flag = true;
                    }

                }
                else
                {
                    OutLog("flash读取地址反馈错误");
                }

            }
            else
            {
                read.tick++;
                if (read.tick >= 2000)
                {
                    work_step = ota_step_t.OTA_IDLE;
                    OutLog("读取Flash超时");
                }
                if (read.tick % 1000 == 0 && read.tick > 0)
                {
                    Send_Flag = true;
                }

            }
            if (Send_Flag)
            {
                UInt32 addr = read.addr;
                UInt32 len = read.len;
                // Read request: the command, a 4-byte little-endian address and a 2-byte length, 7
                // bytes in all. The data comes back in the reply.
                byte[] temp = new byte[1 + 4 + 2];
                temp[0] = CMD_FLASH_READ;
                temp[1] = (byte)(addr);
                temp[2] = (byte)(addr >> 8);
                temp[3] = (byte)(addr >> 16);
                temp[4] = (byte)(addr >> 24);
                temp[5] = (byte)(len);
                temp[6] = (byte)(len >> 8);
              

                mProtocol.Data_Send(temp, 7);
            }

            // Progress counts received bytes over the whole range, so 512 of 600 gives 85.
            UInt32 current = read.offset_rx;
            UInt32 all = read.code.len;

            if (current == 0 || all == 0)
            {
                percent = 0;
            }
            else
            {
                percent = (current * 100) / all;
                if (percent > 100) { percent = 100; }
            }

        }

        /// <summary>
        /// Runs for a single tick: it logs, raises DownLoad_Err and returns to OTA_IDLE, where a
        /// new cmd_start can begin again.
        /// </summary>
        public void Handle_Fail()
        {   
            OutLog("升级错误");
            work_step = ota_step_t.OTA_IDLE;
            Err.DownLoad_Err = true;
        }
        /// <summary>
        /// Sends the finish action and waits for the device to echo it. The action is resent every
        /// 500 ticks without a reply, and the update fails after 2000. Only the echo marks the
        /// update as done, with finish.result set.
        /// </summary>
        public void Handle_Finish()
        {
          
            bool Send_Flag = false;

            if (finish.start)
            {
                finish.start = false;
                finish.isRx = false;
                finish.tick = 0;
                finish.ret = 0;
                

                Send_Flag = true;
                OutLog("下发完成指令");
            }

            if (finish.isRx)
            {
                finish.isRx = false;

                if (finish.ret == ACTION_FINISH)
                {
                    OutLog("执行完成指令OK");
                    work_step = ota_step_t.OTA_IDLE;

                    finish.result = true;
                }
                else
                {
                    OutLog("错误的反馈指令");
                }                
            }
            else
            {
                finish.tick++;
                if (finish.tick >= 2000)
                {
                    work_step = ota_step_t.OTA_FAIL;
                }
                if (finish.tick % 500 == 0 && finish.tick > 0)
                {
                    Send_Flag = true;
                }

            }

            if (Send_Flag)
            {               
               
                // Same 3-byte action layout as the connect request, carrying ACTION_FINISH.
                byte[] temp = new byte[3];
                temp[0] = CMD_ACTION;
                temp[1] = (byte)(ACTION_FINISH >> 8);
                temp[2] = (byte)(ACTION_FINISH );

                mProtocol.Data_Send(temp, 3);

               
            }



        }

    }
}
