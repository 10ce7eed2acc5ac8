/*
 * Tests HEX parsing, frame checksums, connecting and losing a link, a full update, reading flash
 * back, the program table layout and the update-version check. Flow tests run against Device,
 * which answers one tick late, and each one stops on a done condition or a tick limit. Image
 * supplies a two-block firmware image whose block sizes force chunked and padded writes. The
 * version check starts a local HttpListener and reaches Program's non-public members and settings
 * through reflection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace OTA.Tests
{
    public class OtaTests
    {
        static HEX_ANALYSE.code_t Image()
        {
            HEX_ANALYSE.code_t image = new HEX_ANALYSE.code_t { block_sum = 2 };
            // Byte values are i*7 truncated to a byte, so the start of the block reads 00 07 0E
            // 15.
            image.block_data.Add(new HEX_ANALYSE.seg_data_t { addr = 0x08020800, len = 1300, data = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7)).ToList() });
            image.block_data.Add(new HEX_ANALYSE.seg_data_t { addr = 0x08030000, len = 5, data = new List<byte> { 1, 2, 3, 4, 5 } });
            return image;
        }

        static Device Updated(bool ignoreWrites)
        {
            Device dev = new Device { IgnoreWrites = ignoreWrites };
            dev.Flow.mOTA_data = Image();
            dev.Flow.cmd_connect_start = true;
            dev.Flow.cmd_start = true;
            // Stops early on either success or a download error; 6000 ticks is only the limit.
            dev.Run(6000, () => dev.Flow.finish.result || dev.Flow.Err.DownLoad_Err);
            return dev;
        }

        [Fact]
        public void HexLoad_GivesOneBlockPerSegment()
        {
            List<string> log = new List<string>();
            HEX_ANALYSE.code_t code = new HEX_ANALYSE.code_t();
            // The type-04 record sets the upper address to 0x0802. The 16-byte record at 0x0800
            // and the 4-byte record at 0x0810 are contiguous, so they merge into one 20-byte
            // block; the record at 0x0900 leaves a gap and starts a second block.
            string[] file = { ":020000040802F0", ":10080000000102030405060708090A0B0C0D0E0F70", ":04081000101112139E", ":03090000AABBCCC3", ":00000001FF" };
            Assert.True(new HEX_ANALYSE(log.Add).GetHexData(file, code));
            Assert.Equal(2, code.block_sum);
            Assert.Equal(new uint[] { 0x08020800, 0x08020900 }, code.block_data.Select(seg => seg.addr));
            Assert.Equal(new uint[] { 20, 3 }, code.block_data.Select(seg => seg.len));
            Assert.Equal(Enumerable.Range(0, 20).Select(i => (byte)i), code.block_data[0].data);
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC }, code.block_data[1].data);
            // The second type-04 record moves the following record to 0x08030810, so it starts a
            // new block even though its offset follows the first record.
            string[] rebased = { ":020000040802F0", ":10080000000102030405060708090A0B0C0D0E0F70", ":020000040803EF", ":04081000101112139E" };
            code = new HEX_ANALYSE.code_t();
            Assert.True(new HEX_ANALYSE(log.Add).GetHexData(rebased, code));
            Assert.Equal(new uint[] { 0x08020800, 0x08030810 }, code.block_data.Select(seg => seg.addr));
            // A successful parse writes nothing to the log.
            Assert.Empty(log);
        }

        public static IEnumerable<object[]> RefusedFiles()
        {
            yield return new object[] { new[] { "020000040800F2" }, "0行首字符不是:错误 " };
            yield return new object[] { new[] { ":020000040800F" }, "0行文本长度奇数错误 " };
            yield return new object[] { new[] { ":020000040800F3" }, "0行校验不通过错误 " };
            yield return new object[] { new[] { ":02000004080GF2" }, "0行数据内容不是16进制错误 " };
            yield return new object[] { new[] { ":030000040800F1" }, "0行数据长度与数据对不上 " };
            yield return new object[] { Enumerable.Range(0, 17).Select(i => string.Format(":01{0:X4}0000{1:X2}", i * 8, (byte)-(1 + i * 8))).ToArray(), "16文件段数超过 16" };
        }

        [Theory, MemberData(nameof(RefusedFiles))]
        public void HexLoad_RefusesBadFiles(string[] file, string error)
        {
            List<string> log = new List<string>();
            Assert.False(new HEX_ANALYSE(log.Add).GetHexData(file, new HEX_ANALYSE.code_t()));
            // Every refusal logs exactly its own error followed by the general failure line.
            Assert.Equal(new[] { error, "文件解析失败了 " }, log);
        }

        [Fact]
        public void Framing_DeliversPayloadAndDropsBadCrc()
        {
            // Pins the checksum to a fixed value over the nine ASCII digits.
            Assert.Equal(0x4B37, OTA_Protocol.Check_Crc16(Encoding.ASCII.GetBytes("123456789"), 9));
            List<byte[]> got = new List<byte[]>();
            byte[] frame = null;
            OTA_Protocol protocol = new OTA_Protocol((buff, len) => frame = buff.Take(len).ToArray(), (buff, len) => got.Add(buff.Take(len).ToArray()));
            byte[] payload = { 0x3F, 0xAA, 0xBB };
            protocol.Data_Send(payload, 3);
            byte[] bad = (byte[])frame.Clone();
            // Corrupts the second-to-last byte so the bad copy fails its check; since the good
            // frame follows it, only one payload may be delivered.
            bad[bad.Length - 2] ^= 1;
            foreach (byte b in bad.Concat(frame))
            {
                protocol.mUart.WriteRxBuff(b);
                protocol.Data_Analyzer();
            }
            Assert.Equal(new[] { payload }, got);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void Connect_LinksOnReplyOrTimesOut(bool silent)
        {
            Device dev = new Device { Silent = silent };
            dev.Flow.cmd_connect_start = true;
            // The tick count is long enough to reach the connect timeout when the device stays
            // silent.
            dev.Run(1001, () => false);
            Assert.Equal(!silent, dev.Flow.conn_IsLink);
            Assert.Equal(silent, dev.Flow.Err.Connect_Err);
            Assert.Contains(silent ? "联机超时，请检查！" : "联机成功啦！", dev.Log);
        }

        [Fact]
        public void Connect_KeepsANewLinkAfterTheLastWasLost()
        {
            Device dev = new Device();
            dev.Flow.cmd_connect_start = true;
            dev.Run(20, () => false);
            dev.Silent = true;
            dev.Run(1000, () => !dev.Flow.conn_IsLink);
            Assert.Contains("联机通信中断，请检查！", dev.Log);
            dev.Silent = false;
            dev.Flow.cmd_connect_start = true;
            dev.Run(500, () => false);
            Assert.True(dev.Flow.conn_IsLink);
            // Reconnecting must not log the lost-link message a second time.
            Assert.Single(dev.Log, "联机通信中断，请检查！");
        }

        [Fact]
        public void Update_ErasesWritesAndFinishes()
        {
            Device dev = Updated(false);
            Assert.True(dev.Flow.finish.result);
            Assert.Equal(OTA_FLOW.ota_step_t.OTA_IDLE, dev.Flow.work_step);
            List<byte[]> flash = dev.Requests.Where(p => p[0] != OTA_FLOW.CMD_ACTION).ToList();
            // Action commands are filtered out, leaving two erases, one per block, then four
            // writes: 1300 bytes in chunks of 512, 512 and 276, then the 5-byte block padded to 8.
            Assert.Equal(new[] { 0x21, 0x21, 0x11, 0x11, 0x11, 0x11 }, flash.Select(p => (int)p[0]));
            Assert.Equal(new uint[] { 0x08020800, 0x08030000 }, flash.Take(2).Select(p => BitConverter.ToUInt32(p, 1)));
            Assert.Equal(new[] { 512, 512, 276, 8 }, flash.Skip(2).Select(p => (int)BitConverter.ToUInt16(p, 5)));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0xFF, 0xFF, 0xFF }, flash.Last().Skip(7));
            // The final request is the 3-byte action payload, sent after the last write.
            Assert.Equal(new byte[] { 0x3F, 0xCC, 0xDD }, dev.Requests.Last());
        }

        [Fact]
        public void Update_FailsWhenWritesGoUnanswered()
        {
            Device dev = Updated(true);
            // Unanswered writes end in a download error and no finish.
            Assert.True(dev.Flow.Err.DownLoad_Err);
            Assert.False(dev.Flow.finish.result);
        }

        [Fact]
        public void Read_ReturnsWrittenBytesAndLogsThemInHex()
        {
            Device dev = Updated(false);
            OTA_FLOW flow = dev.Flow;
            flow.read.code.addr = 0x08020800;
            flow.read.code.len = 1024;
            flow.read.start = true;
            flow.work_step = OTA_FLOW.ota_step_t.OTA_FLASH_READ;
            List<uint> percents = new List<uint>();
            // The percent is recorded every tick to show that progress passes through values
            // between 0 and 100.
            dev.Run(3000, () => { percents.Add(flow.percent); return flow.work_step == OTA_FLOW.ota_step_t.OTA_IDLE; });
            Assert.Equal(Image().block_data[0].data.Take(1024), flow.read.code.data);
            Assert.Contains(percents, p => p > 0 && p < 100);
            // The address is logged in hex without leading zeros.
            Assert.Contains("读到的数据地址是 0x8020800", dev.Log);
            Assert.StartsWith("读到的16进制数据 : 00 07 0E 15 ", dev.Log.Last());
        }

        [Fact]
        public void ProgramTable_ListsBlocksAndEndsWithItsCrc()
        {
            HEX_ANALYSE.code_t image = Image();
            // prog_size 1305 is 1300 + 5, the sum of Image's blocks.
            UpgradeInfo upgrade = new UpgradeInfo(image, new UpgradeInfo.porg_info { uart_baud = 115200, prog_size = 1305 });
            upgrade.Upgrade_AddTable();
            UpgradeInfo.porg_info.Seg table = upgrade.out_prog_table;
            Assert.Equal(UpgradeInfo.PROG_TABLE_ADDR, table.addr);
            Assert.Equal(260u, table.size);
            // The 260-byte table is 256 bytes of content followed by the checksum of those bytes,
            // stored as a uint at offset 256.
            Assert.Equal(OTA_Protocol.Check_Crc16(table.data, 256), BitConverter.ToUInt32(table.data, 256));
            for (int i = 0; i < image.block_sum; i++)
            {
                HEX_ANALYSE.seg_data_t seg = image.block_data[i];
                uint crc = OTA_Protocol.Check_Crc16(seg.data.ToArray(), (int)seg.len);
                // Each block has a 12-byte entry starting at offset 64, holding address, length
                // and checksum; block 1 uses offsets 76, 80 and 84.
                Assert.Equal(new[] { seg.addr, seg.len, crc }, new[] { 64, 68, 72 }.Select(at => BitConverter.ToUInt32(table.data, at + 12 * i)));
            }
        }

        [Fact]
        public async Task UpdateCheck_AsksTheConfiguredServerForANewerVersion()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 yields a free port, and the probe is stopped so that HttpListener can bind to
            // it.
            string server = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/link/";
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(server);
            listener.Start();
            string asked = null;
            Task served = listener.GetContextAsync().ContinueWith(context =>
            {
                asked = context.Result.Request.Url.AbsolutePath;
                byte[] body = Encoding.ASCII.GetBytes("2.02");
                context.Result.Response.OutputStream.Write(body, 0, body.Length);
                context.Result.Response.Close();
            });
            // Points the UpdateServer setting at the local listener so the version request goes to
            // it.
            ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(Program).Assembly.GetType("LORVEMEX.Properties.Settings").GetProperty("Default").GetValue(null);
            settings["UpdateServer"] = server;
            Func<string, object[], object> call = (name, args) => typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            Assert.Equal("2.02", await (Task<string>)call("GetLatestVersionFromServer", null));
            await served;
            // The request path is the server's path with latest_version.txt appended.
            Assert.Equal("/link/latest_version.txt", asked);
            Assert.True((bool)call("IsUpdateAvailable", new object[] { "2.01", "2.02" }));
            Assert.False((bool)call("IsUpdateAvailable", new object[] { "2.01", "2.01" }));
            listener.Stop();
        }
    }
}
