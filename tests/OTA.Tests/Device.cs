/*
 * Simulates the device side of the link for the tests. The OTA_FLOW is built with Receive as its
 * send callback, so every frame it sends is cut down to its payload, stored in Requests, and
 * answered by framing a reply with a second OTA_Protocol into replies. Run swaps replies out at
 * the start of each tick, so an answer reaches the flow one tick after its request. Flash is a
 * sparse address-to-byte map in which unwritten bytes read back as 0xFF. Silent drops every
 * request, and IgnoreWrites drops only write commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OTA.Tests
{
    /// <summary>
    /// Answers the frames that OTA_FLOW sends as the device's bootloader does, one tick later,
    /// and ticks the flow as Form1's timer does.
    /// </summary>
    class Device
    {
        public readonly OTA_FLOW Flow;
        public readonly List<string> Log = new List<string>();
        public readonly List<byte[]> Requests = new List<byte[]>();
        public bool Silent;
        public bool IgnoreWrites;
        readonly Dictionary<uint, byte> memory = new Dictionary<uint, byte>();
        readonly OTA_Protocol framer;
        List<byte> replies = new List<byte>();

        public Device()
        {
            Flow = new OTA_FLOW(Log.Add, Receive, null);
            framer = new OTA_Protocol((buff, len) => replies.AddRange(buff.Take(len)), null);
        }

        void Receive(byte[] frame, int len)
        {
            // Keeps the payload by skipping the first four bytes and the last two; a 3-byte
            // payload arrives in a 9-byte frame.
            byte[] p = frame.Skip(4).Take(len - 6).ToArray();
            Requests.Add(p);
            // A dropped request is still recorded in Requests, so the tests can count what was
            // sent.
            if (Silent || (IgnoreWrites && p[0] == OTA_FLOW.CMD_FLASH_WRITE))
            {
                return;
            }
            // The address is read little-endian from payload bytes 1 to 4; payloads shorter than
            // five bytes use address 0.
            uint addr = p.Length >= 5 ? BitConverter.ToUInt32(p, 1) : 0;
            // Any command not matched below is echoed back unchanged.
            byte[] reply = p;
            if (p[0] == OTA_FLOW.CMD_FLASH_ERASE)
            {
                reply = p.Take(5).ToArray();
            }
            else if (p[0] == OTA_FLOW.CMD_FLASH_WRITE)
            {
                // Write data starts at payload byte 7, and bytes 5 and 6 hold the length; the
                // reply echoes the first seven bytes and adds one 0 byte.
                for (int i = 7; i < p.Length; i++)
                {
                    memory[addr + (uint)i - 7] = p[i];
                }
                reply = p.Take(7).Concat(new byte[] { 0 }).ToArray();
            }
            else if (p[0] == OTA_FLOW.CMD_FLASH_READ)
            {
                // The read reply is the request followed by the requested number of bytes, taken
                // from the ushort at byte 5.
                reply = p.Concat(Enumerable.Range(0, BitConverter.ToUInt16(p, 5))
                    .Select(i => memory.TryGetValue(addr + (uint)i, out byte b) ? b : (byte)0xFF)).ToArray();
            }
            framer.Data_Send(reply, (ushort)reply.Length);
        }

        public void Run(int ticks, Func<bool> done)
        {
            for (int tick = 0; tick < ticks; tick++)
            {
                // Swapping before feeding means replies produced by this tick's OTA_Handle are
                // held until the next tick.
                List<byte> rx = replies;
                replies = new List<byte>();
                foreach (byte b in rx)
                {
                    Flow.mProtocol.mUart.WriteRxBuff(b);
                    Flow.mProtocol.Data_Analyzer();
                }
                Flow.OTA_Handle();
                // done is checked after each OTA_Handle, so ticks is only an upper bound.
                if (done())
                {
                    break;
                }
            }
        }
    }
}
