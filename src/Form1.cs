/*
 * Runs a one-file OBEX transfer over a serial port from a Windows Forms window. The user picks a
 * port in the list, and the send button then runs the whole exchange on the UI thread.
 * TransferSerial builds each packet into its conn buffer, this form writes that buffer to
 * serialPort1, and TransferSerial reads each reply back into the same buffer. streamRead tracks
 * progress against the chosen file's length. LabelMes writes messages to a text log and LogByte
 * writes raw packets to a byte log, and both also show them in the window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

namespace SimpleTranFile
{
    public class Form1 : System.Windows.Forms.Form
    {
        #region Fields (23) 

        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button clear;
        private TextBox monitor;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button disconnect;
        private System.Windows.Forms.Label lblMessage;
        /// <summary>
        /// Receives the raw bytes of each logged packet; LogByte recreates this file empty on its
        /// first call in a run.
        /// </summary>
        private string logByteFileName = @"C:\mybytelog.txt";
        private System.Windows.Forms.Label destLabel;
        private System.Windows.Forms.TextBox destination;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label com;
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.Button sendobex;
        private string logName = @"C:\mylog.txt";
        private System.ComponentModel.IContainer components = null;
        private System.IO.Ports.SerialPort serialPort1;
        private string newLine = Environment.NewLine;
        /// <summary>
        /// Created anew on each send click; disconnect_Click uses whichever instance the last click
        /// left.
        /// </summary>
        private TransferSerial tra = null;
        private string destName;
        /// <summary>
        /// File bytes already packed into put packets; it sets the progress bar and, with the file
        /// length, decides whether another packet follows.
        /// </summary>
        private int streamRead = 0;
        private bool transfering = false;
        private System.IO.FileStream fs;
        private string fileName;
        private FileStream flog = null;
        private FileStream fLogByte = null;
        private FileStream file;
        private byte[] buffer1;

        #endregion Fields 

        #region Constructors (1) 

        public Form1()
        {
            InitializeComponent();
            buffer1 = new byte[1024];
            // COM0 marks that no port is chosen yet; TransferSerial.Connect refuses it until the
            // list selection replaces it.
            serialPort1.PortName = "COM0";
        }

        #endregion Constructors 

        #region Methods (23) 

        // Private Methods (23) 
        private void sendobex_Click(object sender, EventArgs e)
        {
            // Reset the per-transfer state so that a second click starts a fresh transfer.
            monitor.Text = "";
            progressBar1.Value = 0;
            streamRead = 0;
            transfering = false;

            lblMessage.Text = "Connecting...";
            tra = new TransferSerial();
            // Connect only opens the port and builds the 7-byte connect packet into tra.conn. On
            // failure it has already shown a message box.
            bool ok = tra.Connect(serialPort1);

            if (!ok) return;
            com.Text = serialPort1.PortName;

            //send packet 0
            serialPort1.Write(tra.conn, 0, tra.conn.Length);
            LabelWriteByte LogConnectPacket = new Form1.LabelWriteByte(this.LogByte);
            object[] pby = { tra.conn, tra.connLength };
            // Invoke runs LogByte synchronously here because this handler already runs on the UI
            // thread.
            this.Invoke(LogConnectPacket, pby);

            // Waits for the connect reply. On success tra.conn holds the reply, and the remote's
            // maximum packet size now limits later put packets.
            ok = tra.ConnectResponse(serialPort1);
            if (!ok)
            {
                lblMessage.Text = tra.ErrorMes();
                return;
            }


            LabelWriteByte LogResponsConnectPacket = new Form1.LabelWriteByte(this.LogByte);
            object[] pby2 = { tra.conn, tra.connLength };
            this.Invoke(LogResponsConnectPacket, pby2);

            //proceed send file
            lblMessage.Text = "Connected.";

            // The dialog opens prefilled with the destination text. The picked file is sent, and
            // the text box value becomes the name inside each put packet. Cancel returns null and
            // ends the click with the port left open.
            file = tra.FileStreamToSend(destination.Text.Trim());
            if (file == null) return;

            this.fileName = tra.fileName;

            destName = destination.Text.Trim();
            // Each pass sends one put packet. Receive is called only while bytes remain: a 0x90
            // reply repeats the loop, and 0xA0, any other byte or a timeout ends it.
            do
            {
                try
                {
                    // Only builds the next packet from the file's current position into tra.conn;
                    // the write below sends it.
                    tra.CreatePutPacketAndSend(serialPort1, destName, fileName, file, streamRead);
                    
                    serialPort1.Write(tra.conn, 0, tra.connLength);
                    // For example, a 2000-byte file, a 1024-byte packet size and a 13-character
                    // name give chunks of 982, 982 and 36, after which transfering turns false.
                    streamRead += tra.chunkReadFile;
                    transfering = file.Length - streamRead > 0;

                }
                catch (Exception a)
                {
                    System.Windows.Forms.MessageBox.Show("Error:" + a.Message);
                }
                LabelWrite LabelMes = new Form1.LabelWrite(this.LabelMes);

                object[] pobj = { @"<< put packet with destination file name:" + destName + "file length: " +
                                        file.Length.ToString() + "stream read: " +streamRead.ToString()};
                this.Invoke(LabelMes, pobj);

                object[] objectLogByte = { tra.conn, tra.connLength };
                LabelWriteByte LogPutPacket = new Form1.LabelWriteByte(this.LogByte);
                this.Invoke(LogPutPacket, objectLogByte);
            } while (transfering && tra.Receive(serialPort1));

            // True only when the last sent packet carried the final opcode. Its reply was not read
            // by Receive, so ConnectResponse reads it here.
            if (file.Length - streamRead <= 0)
            {
                //  Packet 0x81
                ok  = tra.ConnectResponse(serialPort1);
                if (!ok)
                {
                    lblMessage.Text = tra.ErrorMes();
                    return;
                }

                LabelWriteByte LogResponseDisconnectPacket = new Form1.LabelWriteByte(this.LogByte);
                object[] pby3 = { tra.conn, tra.connLength };
                this.Invoke(LogResponseDisconnectPacket, pby3);
                lblMessage.Text = "End file transfer.";
                DisconnectService();

            }

        }

        /// <summary>
        /// Sends the 3-byte disconnect packet without waiting for a reply, then closes the file.
        /// streamRead returns to 0 in the same step that nulls file, because LabelMes reads
        /// file.Length whenever streamRead is positive.
        /// </summary>
        private void DisconnectService()
        {
            LabelWrite LabelMes = new Form1.LabelWrite(this.LabelMes);

            object[] pobj = { @"<< Confirm disconect packet 81. Disconnected." };
            this.Invoke(LabelMes, pobj);

            byte[] disconn = tra.DisconnectPacket();
            serialPort1.Write(disconn, 0, disconn.Length);
            LabelWrite LabelMes2 = new Form1.LabelWrite(this.LabelMes);


            object[] pobj2 = { @">>Disconnected.  Send packet 81. Send confirm A0.File transfer sucessfull." };
            this.Invoke(LabelMes2, pobj2);

            LabelWriteByte LogDisconnectPacket = new Form1.LabelWriteByte(this.LogByte);
            object[] pby = { disconn, disconn.Length };
            this.Invoke(LogDisconnectPacket, pby);


            transfering = false;
            fileName = null;
            file.Close();
            file.Dispose();
            file = null;
            streamRead = 0;
            fs = null;
        }

        /// <summary>
        /// Sends a disconnect packet if the port is open, but reads no reply and leaves the
        /// transfer state as it is.
        /// </summary>
        private void disconnect_Click(object sender, EventArgs e)
        {
            if (serialPort1.IsOpen)
            {
                //send packet 0x81 disconnect
                byte[] disconn = tra.DisconnectPacket();
                serialPort1.Write(disconn, 0, disconn.Length);

               

               LabelWrite LabelMes = new Form1.LabelWrite(this.LabelMes);

                object[] pobj = { @">>Disconnected.  Send packet 81. Send confirm A0"};
                this.Invoke(LabelMes,pobj);
               
            }
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            string[] port_names_list = System.IO.Ports.SerialPort.GetPortNames();
            foreach (string port_name in port_names_list)
            {
                listBox1.Items.Add(port_name);
            }

            
            flog = new System.IO.FileStream(logName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);


        }

        /// <summary>
        /// Signatures used with Invoke; the object arrays passed alongside must match these
        /// parameters in order and type.
        /// </summary>
        private delegate void LabelWrite(string bb);
        private delegate void LabelWriteByte(byte[] bb, int length);

        /// <summary>
        /// SerialPort rejects a PortName change while open, so the port is closed first; the next
        /// Connect reopens it.
        /// </summary>
        private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (serialPort1.IsOpen) serialPort1.Close();
            serialPort1.PortName = listBox1.SelectedItem.ToString().Trim();

        }

        private void LabelMes(string ltext)
        {
            lblMessage.Text = ltext;
            Byte[] bWrite = null;
            if (flog == null) flog = new System.IO.FileStream(logName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
            // ASCII encoding turns any non-ASCII character into a question mark in the log.
            bWrite = new ASCIIEncoding().GetBytes(ltext + newLine);
            flog.Write(bWrite, 0, bWrite.Length);


            int sentL = 0;
            // Integer percentage, for example 982 of 2000 bytes gives 98200 / 2000 = 49.
            if (streamRead > 0 && file.Length > 0)
                sentL = Convert.ToInt16((streamRead * 100) / file.Length);
            progressBar1.Value = sentL;

        }

        private void LogByte(byte[] bWrite, int byteLen)
        {
            if (fLogByte == null) fLogByte = new System.IO.FileStream(logByteFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            fLogByte.Write(bWrite, 0, byteLen);

            // Each byte becomes two uppercase hex digits, so 0x80 shows as 80. Whenever the
            // pending text passes 80 characters it is appended to the monitor with no separator,
            // so each packet shows as one block after two line breaks.
            string x = Environment.NewLine + Environment.NewLine ;
            for (int i = 0; i < byteLen; i++)
            {
                x += String.Format("{0:X2}", bWrite[i]);
                if (x.Length > 80)
                {
                    monitor.Text += x;
                    x = "";
                }

            }
            if (x.Length > 0)
            {
                monitor.Text += x;
            }

        }

        private void clear_Click(object sender, EventArgs e)
        {
            monitor.Text = "";
        }

        protected override void Dispose(bool disposing)
        {

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label2 = new System.Windows.Forms.Label();
            this.clear = new System.Windows.Forms.Button();
            this.monitor = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.disconnect = new System.Windows.Forms.Button();
            this.lblMessage = new System.Windows.Forms.Label();
            this.destLabel = new System.Windows.Forms.Label();
            this.destination = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.com = new System.Windows.Forms.Label();
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.sendobex = new System.Windows.Forms.Button();
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.SuspendLayout();
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 411);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(241, 13);
            this.label2.TabIndex = 65;
            this.label2.Text = "Select a port (local service) and click SendOBEX.";
            // 
            // clear
            // 
            this.clear.Location = new System.Drawing.Point(374, 19);
            this.clear.Name = "clear";
            this.clear.Size = new System.Drawing.Size(66, 23);
            this.clear.TabIndex = 64;
            this.clear.Text = "Clear";
            this.clear.UseVisualStyleBackColor = true;
            this.clear.Click += new System.EventHandler(this.clear_Click);
            // 
            // monitor
            // 
            this.monitor.Location = new System.Drawing.Point(158, 44);
            this.monitor.Multiline = true;
            this.monitor.Name = "monitor";
            this.monitor.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.monitor.Size = new System.Drawing.Size(286, 334);
            this.monitor.TabIndex = 63;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 345);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(46, 13);
            this.label1.TabIndex = 61;
            this.label1.Text = "AB 2006";
            // 
            // disconnect
            // 
            this.disconnect.Location = new System.Drawing.Point(12, 150);
            this.disconnect.Name = "disconnect";
            this.disconnect.Size = new System.Drawing.Size(75, 23);
            this.disconnect.TabIndex = 59;
            this.disconnect.Text = "Disconnect";
            this.disconnect.UseVisualStyleBackColor = true;
            this.disconnect.Click += new System.EventHandler(this.disconnect_Click);
            // 
            // lblMessage
            // 
            this.lblMessage.AutoSize = true;
            this.lblMessage.Location = new System.Drawing.Point(9, 391);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(50, 13);
            this.lblMessage.TabIndex = 58;
            this.lblMessage.Text = "Message";
            // 
            // destLabel
            // 
            this.destLabel.AutoSize = true;
            this.destLabel.Location = new System.Drawing.Point(155, 6);
            this.destLabel.Name = "destLabel";
            this.destLabel.Size = new System.Drawing.Size(105, 13);
            this.destLabel.TabIndex = 57;
            this.destLabel.Text = "Destination file name";
            // 
            // destination
            // 
            this.destination.Location = new System.Drawing.Point(158, 22);
            this.destination.Name = "destination";
            this.destination.Size = new System.Drawing.Size(179, 20);
            this.destination.TabIndex = 56;
            this.destination.Text = "C:\\sample.txt";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(149, 235);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(0, 13);
            this.label5.TabIndex = 55;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 214);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(100, 23);
            this.progressBar1.TabIndex = 53;
            // 
            // com
            // 
            this.com.AutoSize = true;
            this.com.Location = new System.Drawing.Point(12, 7);
            this.com.Name = "com";
            this.com.Size = new System.Drawing.Size(98, 13);
            this.com.TabIndex = 52;
            this.com.Text = "Select a comm port";
            // 
            // listBox1
            // 
            this.listBox1.FormattingEnabled = true;
            this.listBox1.Location = new System.Drawing.Point(12, 23);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new System.Drawing.Size(120, 95);
            this.listBox1.TabIndex = 51;
            this.listBox1.SelectedIndexChanged += new System.EventHandler(this.listBox1_SelectedIndexChanged);
            // 
            // sendobex
            // 
            this.sendobex.Location = new System.Drawing.Point(12, 126);
            this.sendobex.Name = "sendobex";
            this.sendobex.Size = new System.Drawing.Size(75, 23);
            this.sendobex.TabIndex = 54;
            this.sendobex.Text = "SendOBEX";
            this.sendobex.UseVisualStyleBackColor = true;
            this.sendobex.Click += new System.EventHandler(this.sendobex_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(465, 434);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.clear);
            this.Controls.Add(this.monitor);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.disconnect);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.destLabel);
            this.Controls.Add(this.destination);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.com);
            this.Controls.Add(this.listBox1);
            this.Controls.Add(this.sendobex);
            this.Name = "Form1";
            this.Text = "Simple Transfer File";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion Methods 
    }
}
