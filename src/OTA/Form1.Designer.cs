namespace OTA
{
    partial class Form1
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label_Port = new System.Windows.Forms.Label();
            this.comboBox_Port = new System.Windows.Forms.ComboBox();
            this.label_Baud = new System.Windows.Forms.Label();
            this.comboBox_Baud = new System.Windows.Forms.ComboBox();
            this.button_Open = new System.Windows.Forms.Button();
            this.button_LoadHex = new System.Windows.Forms.Button();
            this.button_Connect = new System.Windows.Forms.Button();
            this.button_Disconnect = new System.Windows.Forms.Button();
            this.button_Start = new System.Windows.Forms.Button();
            this.label_Link = new System.Windows.Forms.Label();
            this.label_Addr = new System.Windows.Forms.Label();
            this.textBox_Addr = new System.Windows.Forms.TextBox();
            this.label_Len = new System.Windows.Forms.Label();
            this.textBox_Len = new System.Windows.Forms.TextBox();
            this.button_Read = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.textBox_Log = new System.Windows.Forms.TextBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(12, 12);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(200, 60);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabStop = false;
            // 
            // label_Port
            // 
            this.label_Port.AutoSize = true;
            this.label_Port.Location = new System.Drawing.Point(230, 15);
            this.label_Port.Name = "label_Port";
            this.label_Port.Text = "串口:";
            // 
            // comboBox_Port
            // 
            this.comboBox_Port.Location = new System.Drawing.Point(280, 12);
            this.comboBox_Port.Name = "comboBox_Port";
            this.comboBox_Port.Size = new System.Drawing.Size(140, 20);
            this.comboBox_Port.TabIndex = 0;
            // 
            // label_Baud
            // 
            this.label_Baud.AutoSize = true;
            this.label_Baud.Location = new System.Drawing.Point(430, 15);
            this.label_Baud.Name = "label_Baud";
            this.label_Baud.Text = "波特率:";
            // 
            // comboBox_Baud
            // 
            this.comboBox_Baud.Items.AddRange(new object[] {
            "9600",
            "19200",
            "38400",
            "57600",
            "115200",
            "230400",
            "460800",
            "921600"});
            this.comboBox_Baud.Location = new System.Drawing.Point(490, 12);
            this.comboBox_Baud.Name = "comboBox_Baud";
            this.comboBox_Baud.Size = new System.Drawing.Size(100, 20);
            this.comboBox_Baud.TabIndex = 1;
            this.comboBox_Baud.Text = "115200";
            // 
            // button_Open
            // 
            this.button_Open.Location = new System.Drawing.Point(600, 10);
            this.button_Open.Name = "button_Open";
            this.button_Open.Size = new System.Drawing.Size(100, 25);
            this.button_Open.TabIndex = 2;
            this.button_Open.Text = "打开串口";
            this.button_Open.Click += new System.EventHandler(this.button_Open_Click);
            // 
            // button_LoadHex
            // 
            this.button_LoadHex.Location = new System.Drawing.Point(230, 45);
            this.button_LoadHex.Name = "button_LoadHex";
            this.button_LoadHex.Size = new System.Drawing.Size(80, 25);
            this.button_LoadHex.TabIndex = 3;
            this.button_LoadHex.Text = "加载HEX";
            this.button_LoadHex.Click += new System.EventHandler(this.button_LoadHex_Click);
            // 
            // button_Connect
            // 
            this.button_Connect.Location = new System.Drawing.Point(320, 45);
            this.button_Connect.Name = "button_Connect";
            this.button_Connect.Size = new System.Drawing.Size(80, 25);
            this.button_Connect.TabIndex = 4;
            this.button_Connect.Text = "联机";
            this.button_Connect.Click += new System.EventHandler(this.button_Connect_Click);
            // 
            // button_Disconnect
            // 
            this.button_Disconnect.Location = new System.Drawing.Point(410, 45);
            this.button_Disconnect.Name = "button_Disconnect";
            this.button_Disconnect.Size = new System.Drawing.Size(80, 25);
            this.button_Disconnect.TabIndex = 5;
            this.button_Disconnect.Text = "断开";
            this.button_Disconnect.Click += new System.EventHandler(this.button_Disconnect_Click);
            // 
            // button_Start
            // 
            this.button_Start.Location = new System.Drawing.Point(500, 45);
            this.button_Start.Name = "button_Start";
            this.button_Start.Size = new System.Drawing.Size(90, 25);
            this.button_Start.TabIndex = 6;
            this.button_Start.Text = "开始升级";
            this.button_Start.Click += new System.EventHandler(this.button_Start_Click);
            // 
            // label_Link
            // 
            this.label_Link.AutoSize = true;
            this.label_Link.Location = new System.Drawing.Point(600, 50);
            this.label_Link.Name = "label_Link";
            this.label_Link.Text = "未联机";
            // 
            // label_Addr
            // 
            this.label_Addr.AutoSize = true;
            this.label_Addr.Location = new System.Drawing.Point(12, 88);
            this.label_Addr.Name = "label_Addr";
            this.label_Addr.Text = "地址(16进制):";
            // 
            // textBox_Addr
            // 
            this.textBox_Addr.Location = new System.Drawing.Point(110, 85);
            this.textBox_Addr.Name = "textBox_Addr";
            this.textBox_Addr.Size = new System.Drawing.Size(100, 20);
            this.textBox_Addr.TabIndex = 7;
            this.textBox_Addr.Text = "08020800";
            // 
            // label_Len
            // 
            this.label_Len.AutoSize = true;
            this.label_Len.Location = new System.Drawing.Point(220, 88);
            this.label_Len.Name = "label_Len";
            this.label_Len.Text = "长度(字节):";
            // 
            // textBox_Len
            // 
            this.textBox_Len.Location = new System.Drawing.Point(300, 85);
            this.textBox_Len.Name = "textBox_Len";
            this.textBox_Len.Size = new System.Drawing.Size(80, 20);
            this.textBox_Len.TabIndex = 8;
            this.textBox_Len.Text = "20";
            // 
            // button_Read
            // 
            this.button_Read.Location = new System.Drawing.Point(390, 83);
            this.button_Read.Name = "button_Read";
            this.button_Read.Size = new System.Drawing.Size(80, 25);
            this.button_Read.TabIndex = 9;
            this.button_Read.Text = "读取";
            this.button_Read.Click += new System.EventHandler(this.button_Read_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(480, 85);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(220, 20);
            // 
            // textBox_Log
            // 
            this.textBox_Log.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox_Log.Location = new System.Drawing.Point(12, 120);
            this.textBox_Log.Multiline = true;
            this.textBox_Log.Name = "textBox_Log";
            this.textBox_Log.ReadOnly = true;
            this.textBox_Log.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox_Log.Size = new System.Drawing.Size(690, 400);
            this.textBox_Log.TabIndex = 10;
            // 
            // timer1
            // 
            this.timer1.Interval = 1;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(714, 532);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.label_Port);
            this.Controls.Add(this.comboBox_Port);
            this.Controls.Add(this.label_Baud);
            this.Controls.Add(this.comboBox_Baud);
            this.Controls.Add(this.button_Open);
            this.Controls.Add(this.button_LoadHex);
            this.Controls.Add(this.button_Connect);
            this.Controls.Add(this.button_Disconnect);
            this.Controls.Add(this.button_Start);
            this.Controls.Add(this.label_Link);
            this.Controls.Add(this.label_Addr);
            this.Controls.Add(this.textBox_Addr);
            this.Controls.Add(this.label_Len);
            this.Controls.Add(this.textBox_Len);
            this.Controls.Add(this.button_Read);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.textBox_Log);
            this.Name = "Form1";
            this.Text = "OTA升级上位机";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label label_Port;
        private System.Windows.Forms.ComboBox comboBox_Port;
        private System.Windows.Forms.Label label_Baud;
        private System.Windows.Forms.ComboBox comboBox_Baud;
        private System.Windows.Forms.Button button_Open;
        private System.Windows.Forms.Button button_LoadHex;
        private System.Windows.Forms.Button button_Connect;
        private System.Windows.Forms.Button button_Disconnect;
        private System.Windows.Forms.Button button_Start;
        private System.Windows.Forms.Label label_Link;
        private System.Windows.Forms.Label label_Addr;
        private System.Windows.Forms.TextBox textBox_Addr;
        private System.Windows.Forms.Label label_Len;
        private System.Windows.Forms.TextBox textBox_Len;
        private System.Windows.Forms.Button button_Read;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.TextBox textBox_Log;
        private System.Windows.Forms.Timer timer1;
    }
}
