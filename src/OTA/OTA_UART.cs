/*
 * Fixed-size receive ring buffer between a writer, WriteRxBuff, and a reader, QueryChar, each with
 * its own index. The shared count of unread bytes tells both sides how much is waiting.
 */
using System;
using System.Threading;

namespace OTA
{
    public class OTA_UART
    {
        public static readonly int UART_TX_MAX_LEN = 1024 + 100;
        public static readonly int UART_RX_MAX_LEN = 1024 + 100;
        public static readonly int UART_TXBuffLength = UART_TX_MAX_LEN;
        public static readonly int UART_RXBuffLength = UART_RX_MAX_LEN;

        public byte[] UART_TXBuff = new byte[UART_TXBuffLength];
        public volatile byte[] UART_RXBuff = new byte[UART_RXBuffLength];
        private volatile UInt16 UART_RXBuffCnt;
        private volatile int UART_RXBuffNumCnt;
        private volatile UInt16 UART_ReadRXBuffCnt;

        public void WriteRxBuff(byte dat)
        {
            // When the buffer is full the new byte is dropped, so unread bytes are never
            // overwritten. The count is shared with the reader, so it changes only atomically.
            if (UART_RXBuffNumCnt >= UART_RXBuffLength) return;
            UART_RXBuff[UART_RXBuffCnt] = dat;
            UART_RXBuffCnt++;
            if (UART_RXBuffCnt >= UART_RXBuffLength) UART_RXBuffCnt = 0;
            Interlocked.Increment(ref UART_RXBuffNumCnt);
        }

      

        /// <summary>
        /// Returns false and leaves ch untouched when no byte is waiting; otherwise it yields the
        /// oldest unread byte.
        /// </summary>
        public bool QueryChar(ref byte ch)
        {
            if (UART_RXBuffNumCnt == 0) return false;
            ch = UART_RXBuff[UART_ReadRXBuffCnt];
            UART_ReadRXBuffCnt++;
            if (UART_ReadRXBuffCnt >= UART_RXBuffLength) UART_ReadRXBuffCnt = 0;
            Interlocked.Decrement(ref UART_RXBuffNumCnt);
            return true;
        }

        /// <summary>
        /// Resets both indexes and the count, which discards any unread bytes.
        /// </summary>
        public void Uart_Init()
        {
            UART_RXBuffCnt = 0;
            UART_RXBuffNumCnt = 0;
            UART_ReadRXBuffCnt = 0;
        }

        ~OTA_UART()
        {

        }
    }

   
  
}
