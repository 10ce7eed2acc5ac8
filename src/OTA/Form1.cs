/*
 * Bridges one serial port to an OTA_FLOW instance and drives it from a Windows Forms timer. On
 * every tick, bytes waiting on the port are fed one at a time into the protocol's receive buffer
 * and analyzer, and then OTA_Handle runs once. Outgoing frames leave through SendData, which is
 * passed to the flow as its send callback. The buttons do not run operations directly: they set
 * command flags or fields on mOTA, and the next tick's OTA_Handle acts on them. Results come back
 * the same way: each tick reads the percent, the link state and the error and finish flags, and
 * clears each flag as it shows its message. Starting an upgrade downloads a copy of the last
 * loaded HEX image with a generated program table appended as one extra block.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace OTA
{
    /// <summary>
    /// 主窗口：串口收发、加载HEX、联机、升级和读取，都交给 HEX_ANALYSE 和 OTA_FLOW 处理。
    /// </summary>
    public partial class Form1 : Form
    {
        HEX_ANALYSE mHex;
        OTA_FLOW mOTA;
        HEX_ANALYSE.code_t hex_code;//最后一次加载成功的HEX
        /// <summary>
        /// One port object is reused across every open and close; only PortName and BaudRate are
        /// changed before each Open.
        /// </summary>
        SerialPort mPort = new SerialPort();

        public Form1()
        {
            InitializeComponent();
            // Both helpers report through OutLog; the flow sends its frames through SendData.
            mHex = new HEX_ANALYSE(OutLog);
            mOTA = new OTA_FLOW(OutLog, SendData, null);
            pictureBox1.Image = LORVEMEX.Properties.Resources.GB_LOGO;
            Text += " V" + Program.currentVersion;
            // The port list is filled only once, at construction, so ports attached later do not
            // appear in it.
            comboBox_Port.Items.AddRange(SerialPort.GetPortNames());
            // The timer runs from the start, even with the port closed; timer1_Tick then reads
            // zero bytes but still calls OTA_Handle.
            timer1.Start();
        }

        void OutLog(String strLog)
        {
            Console.WriteLine(strLog);
            textBox_Log.AppendText(strLog + "\r\n");
        }

        void SendData(byte[] buff, int len)
        {
            // While the port is closed, frames from the flow are dropped without any notice.
            if (!mPort.IsOpen)
            {
                return;
            }
            try
            {
                mPort.Write(buff, 0, len);
            }
            catch (IOException ex)
            {
                // Only IOException closes the port here; any other exception from Write propagates
                // to the caller.
                ClosePort("串口异常，已关闭：" + ex.Message);
            }
        }

        void ClosePort(string strLog)
        {
            // Shared by the manual close in button_Open_Click and by the IOException paths in
            // SendData and timer1_Tick, so the button text and log stay in step with the port.
            mPort.Close();
            button_Open.Text = "打开串口";
            OutLog(strLog);
        }

        private void button_Open_Click(object sender, EventArgs e)
        {
            if (mPort.IsOpen)
            {
                ClosePort("串口已关闭");
                return;
            }
            try
            {
                mPort.PortName = comboBox_Port.Text;
                // int.Parse throws on non-numeric baud text; the catch below turns that into a
                // message box and leaves the port closed.
                mPort.BaudRate = int.Parse(comboBox_Baud.Text);
                mPort.Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show("串口打开失败：" + ex.Message);
                return;
            }
            // Runs only after Open succeeded; a failed open returns above, before this call and
            // before the button text changes.
            mOTA.mProtocol.mUart.Uart_Init();
            button_Open.Text = "关闭串口";
            OutLog("串口已打开 " + mPort.PortName);
        }

        private void button_LoadHex_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "HEX文件|*.hex";
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            HEX_ANALYSE.code_t code = new HEX_ANALYSE.code_t();
            // On a parse failure hex_code is left untouched, so the previously loaded image stays
            // in use; the parser writes its own reasons through OutLog.
            if (!mHex.GetHexData(File.ReadAllLines(dialog.FileName), code))
            {
                return;
            }
            hex_code = code;
            OutLog("加载HEX成功：" + dialog.FileName + " 共 " + code.block_sum + " 块");
            foreach (HEX_ANALYSE.seg_data_t seg in code.block_data)
            {
                OutLog("地址 0x" + seg.addr.ToString("X8") + " 长度 " + seg.len + "byte");
            }
        }

        private void button_Connect_Click(object sender, EventArgs e)
        {
            // Only raises a request flag; the connection itself is handled by OTA_Handle on a
            // later tick.
            mOTA.cmd_connect_start = true;
        }

        private void button_Disconnect_Click(object sender, EventArgs e)
        {
            mOTA.cmd_connect_stop = true;
        }

        private void button_Start_Click(object sender, EventArgs e)
        {
            // hex_code stays null until the first successful HEX load.
            if (hex_code == null)
            {
                OutLog("请先加载HEX文件");
                return;
            }
            UpgradeInfo.porg_info info = new UpgradeInfo.porg_info();
            // The baud rate is read from the port object, which keeps its last set value even
            // while it is closed.
            info.uart_baud = (uint)mPort.BaudRate;
            // Total size of all blocks; for example, blocks of 1300 and 5 bytes give 1305.
            info.prog_size = (uint)hex_code.block_data.Sum(seg => seg.len);
            UpgradeInfo upgrade = new UpgradeInfo(hex_code, info);
            upgrade.Upgrade_AddTable();
            //程序表作为最后一块一起下载
            HEX_ANALYSE.seg_data_t table = new HEX_ANALYSE.seg_data_t();
            table.addr = upgrade.out_prog_table.addr;
            table.len = upgrade.out_prog_table.size;
            // Take trims the table buffer to the table's size, for example 260 bytes.
            table.data.AddRange(upgrade.out_prog_table.data.Take((int)table.len));
            // The table is appended to a deep copy, so hex_code never gains a table block and
            // pressing start again builds from the unmodified image.
            HEX_ANALYSE.code_t code = hex_code.DeepClone();
            code.block_data.Add(table);
            code.block_sum++;
            mOTA.mOTA_data = code;
            mOTA.cmd_start = true;
            OutLog("联机后开始升级");
        }

        private void button_Read_Click(object sender, EventArgs e)
        {
            try
            {
                // The address is parsed as hex and the length as decimal: "08020800" gives
                // 0x08020800 and "20" gives 20 bytes. Bad input is logged, and no flag is set.
                mOTA.read.code.addr = Convert.ToUInt32(textBox_Addr.Text, 16);
                mOTA.read.code.len = Convert.ToUInt32(textBox_Len.Text);
            }
            catch (Exception ex)
            {
                OutLog("读取地址或长度错误：" + ex.Message);
                return;
            }
            mOTA.read.start = true;
            // Unlike connect and start, a read sets work_step directly as well as raising its
            // flag.
            mOTA.work_step = OTA_FLOW.ota_step_t.OTA_FLASH_READ;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                // With the port closed the array is empty, so Read is never called.
                byte[] buff = new byte[mPort.IsOpen ? mPort.BytesToRead : 0];
                int len = buff.Length == 0 ? 0 : mPort.Read(buff, 0, buff.Length);
                for (int i = 0; i < len; i++)
                {
                    mOTA.mProtocol.mUart.WriteRxBuff(buff[i]);
                    // The analyzer runs after every byte, so a frame is handled as soon as its
                    // last byte arrives.
                    mOTA.mProtocol.Data_Analyzer();
                }
            }
            catch (IOException ex)
            {
                ClosePort("串口异常，已关闭：" + ex.Message);
            }
            mOTA.OTA_Handle();

            // Clamped because the progress bar's default maximum is 100 and a larger value would
            // throw.
            progressBar1.Value = (int)Math.Min(mOTA.percent, 100);
            label_Link.Text = mOTA.conn_IsLink ? "已联机" : "未联机";
            if (mOTA.Err.Connect_Err)
            {
                // Each flag is cleared before MessageBox.Show, because the modal box keeps pumping
                // messages and the timer keeps ticking; without this, the same message box would
                // open again on the next tick.
                mOTA.Err.Connect_Err = false;
                MessageBox.Show("联机失败，请检查！");
            }
            if (mOTA.Err.DownLoad_Err)
            {
                mOTA.Err.DownLoad_Err = false;
                MessageBox.Show("升级失败！");
            }
            if (mOTA.finish.result)
            {
                mOTA.finish.result = false;
                MessageBox.Show("升级成功！");
            }
        }
    }
}
