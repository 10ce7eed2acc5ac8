/*
 * Frames payloads for the serial link and rebuilds received frames byte by byte. A frame is A5 5A,
 * a 2-byte little-endian payload length, the payload, and a CRC-16 over everything before it, sent
 * low byte first. Data_Send wraps a payload and passes the frame to SendData. Data_Analyzer takes
 * at most one byte per call from mUart and steps the receive state through header, length, payload
 * and CRC. It hands each payload whose CRC matches to receiveProtocolData. The parser state lives
 * in fields, so a partial frame carries over between calls.
 */
using System;

namespace OTA
{
    public class OTA_Protocol
    {
        public static readonly int PROTOCOL_MAX_LEN = 1024;
        public static readonly int UART_RXDATA_LEN = PROTOCOL_MAX_LEN;
        public static readonly int PROTOCOL_HEAD1 = 0XA5;
        public static readonly int PROTOCOL_HEAD2 = 0X5A;


        private enum protocol_rx_step_t { STEP1_HEAD1, STEP2_HEAD2, STEP3_LEN1, STEP3_LEN2, STEP4_DATA ,STEP5_CRC1, STEP6_CRC2 };

        public OTA_UART mUart = new OTA_UART();

        private protocol_rx_step_t RxStep = protocol_rx_step_t.STEP1_HEAD1;


        private byte[] uRxDataBuff = new byte[UART_RXDATA_LEN];
        private UInt16 pRxDataAllLen = 0;
        private UInt16 pRxDataCnt = 0;
        private UInt16 uRxDataCrc16 = 0;
        private UInt16 ProtocolIDLE_Cnt = 0;

        public send_data_cb SendData;
        public receiveProtocolData_Pro receiveProtocolData;


        public OTA_Protocol(send_data_cb send_data, receiveProtocolData_Pro receiveProtocol)
        {
            SendData = send_data;
            receiveProtocolData = receiveProtocol;  

        }

        /// <summary>
        /// CRC-16 with initial value 0xFFFF and the reflected polynomial 0xA001, processing each
        /// byte low bit first, as in CRC-16/MODBUS. A length of 0 is treated as 1, so buf[0] is
        /// still included.
        /// </summary>
        public static UInt16 Check_Crc16(byte[] buf, int length)
        {
            byte i;
            UInt16 crc = 0xFFFF;
            int index = 0;
            if (length == 0)
            {
                length = 1;
            }
            while (index < length)
            {
                crc ^= buf[index];
                for (i = 0; i < 8; i++)
                {
                    if ((crc & 1) != 0)
                    {
                        crc >>= 1;
                        crc ^= 0xa001;
                    }
                    else
                    {
                        crc >>= 1;
                    }	
                }
                index++;
            }
            return crc;
        }

        /// <summary>
        /// Processes at most one received byte per call. A byte that breaks the frame sends the
        /// state back to hunting for A5, and a frame is delivered only when both CRC bytes match.
        /// </summary>
        public void Data_Analyzer()
        {
            byte ch = 0;
            byte IDLE_Flag = 0;
            if (mUart.QueryChar(ref ch))
            {
                switch (RxStep)
                {
                    case protocol_rx_step_t.STEP1_HEAD1:
                        if (ch == PROTOCOL_HEAD1)
                        {
                            uRxDataBuff[0] = ch;
                            RxStep = protocol_rx_step_t.STEP2_HEAD2;
                        }
                        break;
                    case protocol_rx_step_t.STEP2_HEAD2:
                        if (ch == PROTOCOL_HEAD2)
                        {
                            uRxDataBuff[1] = ch;
                            RxStep = protocol_rx_step_t.STEP3_LEN1;
                        }
                        else
                        {
                            RxStep = protocol_rx_step_t.STEP1_HEAD1;
                        }
                        break;
                    case protocol_rx_step_t.STEP3_LEN1:
                        // The length arrives low byte first: 08 00 means an 8-byte payload.
                        pRxDataAllLen = ch;
                        uRxDataBuff[2] = ch;
                        RxStep = protocol_rx_step_t.STEP3_LEN2;
                        break;
                    case protocol_rx_step_t.STEP3_LEN2:
                        pRxDataAllLen |= (UInt16)(ch << 8);
                        // Rejects payloads longer than the buffer minus the 4 header and 2 CRC
                        // bytes (1018), so the indexes below stay inside uRxDataBuff.
                        if (pRxDataAllLen <= (UART_RXDATA_LEN - 6))
                        {
                            uRxDataBuff[3] = ch;
                            RxStep = protocol_rx_step_t.STEP4_DATA;
                            pRxDataCnt = 0;
                        }
                        else
                        {
                            RxStep = protocol_rx_step_t.STEP1_HEAD1;
                        }
                        break;
                    case protocol_rx_step_t.STEP4_DATA:
                        uRxDataBuff[4 + pRxDataCnt] = ch;
                        pRxDataCnt++;
                        if (pRxDataCnt >= pRxDataAllLen)
                        {
                            RxStep = protocol_rx_step_t.STEP5_CRC1;

                        }
                        break;
                    case protocol_rx_step_t.STEP5_CRC1:
                        // The CRC is computed over the header, length and payload (pRxDataAllLen +
                        // 4 bytes) when the first CRC byte arrives, and its low byte is compared
                        // first.
                        uRxDataCrc16 = Check_Crc16(uRxDataBuff, pRxDataAllLen + 4);
                        if (ch == (byte)(uRxDataCrc16 & 0x00ff))
                        {
                            uRxDataBuff[4 + pRxDataAllLen] = ch;
                            RxStep = protocol_rx_step_t.STEP6_CRC2;
                        }
                        else
                        {
                            RxStep = protocol_rx_step_t.STEP1_HEAD1;
                        }
                        break;
                    case protocol_rx_step_t.STEP6_CRC2:
                        if (ch == (byte)(uRxDataCrc16 >> 8))
                        {
                            uRxDataBuff[4 + pRxDataAllLen + 1] = ch;


                            // The payload is copied into a new array, so later frames that reuse
                            // uRxDataBuff do not change what the callback received.
                            byte[] temp = new byte[pRxDataAllLen];
                            Array.Copy(uRxDataBuff, 4, temp, 0, pRxDataAllLen);

                            receiveProtocolData(temp, pRxDataAllLen);
                        }
                        RxStep = protocol_rx_step_t.STEP1_HEAD1;
                        break;
                    default:
                        RxStep = protocol_rx_step_t.STEP1_HEAD1;
                        break;
                }

                ProtocolIDLE_Cnt = 0;
            }
            else
            {
                IDLE_Flag = 1;
            }
            // ProtocolIDLE_Cnt grows only while a frame is partly received and no byte is waiting.
            // After 501 such calls the partial frame is dropped, so the next A5 starts a fresh
            // frame.
            if ((RxStep != protocol_rx_step_t.STEP1_HEAD1) && IDLE_Flag != 0)
            {
                ProtocolIDLE_Cnt++;
                if (ProtocolIDLE_Cnt > 500)
                {
                    ProtocolIDLE_Cnt = 0;
                    RxStep = protocol_rx_step_t.STEP1_HEAD1;
                }
            }
            else
            {
                ProtocolIDLE_Cnt = 0;
            }
        }

        /// <summary>
        /// Wraps len payload bytes into a frame of len + 6 bytes. A 3-byte connect action becomes
        /// A5 5A 03 00 3F AA BB, followed by the two CRC bytes.
        /// </summary>
        public void Data_Send(byte[] buff,UInt16 len)
        {
            byte[] Send_Data = new byte[len + 6];

            Send_Data[0] = (byte)PROTOCOL_HEAD1;
            Send_Data[1] = (byte)PROTOCOL_HEAD2;
            Send_Data[2] = (byte)(len);
            Send_Data[3] = (byte)(len >> 8);
            Array.Copy(buff, 0, Send_Data, 4, buff.Length);

            int crc = Check_Crc16(Send_Data, len + 4);

            Send_Data[len + 4] = (byte)crc;
            Send_Data[len + 5] = (byte)(crc >> 8);
            SendData(Send_Data, (UInt16)(len + 6));

           
        }

    }
}
