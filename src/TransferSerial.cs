/*
 * Builds and parses OBEX packets exchanged over a SerialPort that the caller owns. The conn and
 * connLength pair is the shared state: each method that builds a packet or reads a reply leaves
 * its bytes there, and Form1 writes or logs them. A transfer goes through Connect, ConnectResponse
 * and FileStreamToSend. CreatePutPacketAndSend then alternates with Receive until the file is used
 * up, and a final ConnectResponse and DisconnectPacket close it. The maximum packet size from the
 * connect reply is stored in mPacketSize and limits how much file data each put packet carries.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Windows.Forms;
using System.Threading;

namespace SimpleTranFile
{
    class TransferSerial
    {
        #region Fields (25) 

        private byte obex_conn = 0x80;
        private byte obex_disconn = 0x81;
        private byte obex_put = 0x02;
        private byte obex_put_final_bit = 0x82;
        private byte obex_ok = 0xA0;
        private byte obex_continue = 0x90;
        private byte obex_body = 0x48;
        private byte obex_end_body = 0x49;
        private byte obex_version = 0x10;
        private byte obex_conn_flags = 0x00;
        private byte obex_name = 0x01;
        private byte obex_length = 0xC3;
        /// <summary>
        /// _packetSize is the working limit. mPacketSize is advertised in ConnectPacket and
        /// replaced by the remote's value in ReadResponsePacket.
        /// </summary>
        private int _packetSize = 1024;
        private int _chunkReadFile = 0;
        private string error = null;
        private int buffersize = 1024;
        private short mPacketSize = 1024;
        private string _fileName = "";
        private string destName = "";
        /// <summary>
        /// Milliseconds to wait for the first 3 reply bytes, polled every 10 ms.
        /// </summary>
        private int responseTimeout = 30000;

        #endregion Fields 

        #region Methods (22) 

        // Public Methods (22) 
        public string Mes()
        {
            return "This is a test.";
        }

        public int chunkReadFile
        {
            get { return _chunkReadFile; }
            set { _chunkReadFile = value; }
        }

        public string fileName 
        {
            get { return _fileName; }
            set { _fileName  = value; }
        }

        /// <summary>
        /// Last packet built or reply read. For replies, connLength counts the bytes actually
        /// received, which can be fewer than the array length.
        /// </summary>
        public byte[] conn 
        {
            get { return _conn; }
            set { _conn = value; }

        }

        /// <summary>
        /// Returns the lower of the two sizes and keeps it. If the remote announces 512 it stays
        /// 512, even if a later reply announces more.
        /// </summary>
        private int packetSize  
        {
            get { 
                    if (mPacketSize < _packetSize) _packetSize = mPacketSize;
                    return _packetSize;
                }
            set { _packetSize = value; }

        }
        private byte[] _conn = null;

        public int connLength 
        {
            get { return _connLength; }
            set { _connLength = value; }

        }
        private int _connLength = 0 ;

        /// <summary>
        /// ReadBufferSize can only be set while the port is closed, hence the close first. Any
        /// failure is stored in error, shown, and returned as false.
        /// </summary>
        public bool OpenSerialPort(SerialPort serialPort1)
        {
            try
            {

                if (serialPort1.IsOpen) serialPort1.Close();
                serialPort1.ReadBufferSize = buffersize;
                serialPort1.Open();
                return true;
            }
            catch (Exception a)
            {
                error = a.Message;
                MessageBox.Show("Cann't open serial port." + this.ErrorMes());
                return false;

            }
        }

        /// <summary>
        /// With the default size the result is 80 00 07 10 00 04 00. HostToNetworkOrder followed by
        /// GetBytes yields big-endian bytes on any host.
        /// </summary>
        public byte[] ConnectPacket()
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            Byte[] bWrite = null;

            //header 3 bytes
            bWrite = new byte[1] { obex_conn };
            stream.Write(bWrite, 0, 1);
            bWrite = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)7));
            stream.Write(bWrite, 0, 2);

            //target device - obex interface
            bWrite = new byte[1] { obex_version };
            stream.Write(bWrite, 0, 1);
            bWrite = new byte[1] { obex_conn_flags };
            stream.Write(bWrite, 0, 1);

            //MaxPacketLeangth 2 bytes
            bWrite = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(this.mPacketSize));
            stream.Write(bWrite, 0, 2);


            stream.Position = 0;
            return stream.ToArray();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="destName"></param>
        /// <param name="file"></param>
        /// <param name="streamRead"></param>
        /// <returns></returns>
        public byte[] PutPacket(string destName, string fileName, FileStream file, int streamRead)
        {
                // Big-endian UTF-16 without a byte order mark, so the 13-character default name
                // C:\sample.txt takes 26 bytes.
                Byte[] fileNameDestByte = new UnicodeEncoding(true, false).GetBytes(destName);
                //body gets what the headers (3 + 5 + name + 5 + 3 bytes) leave of the packet size
                int lenReadB = packetSize - (16 + fileNameDestByte.Length);
                // The chunk is capped first by the whole file, then by the bytes left after
                // streamRead. A 1024 packet size and a 26-byte name leave 982 bytes, so a
                // 2000-byte file goes out as 982, 982 and 36.
                if (file.Length < lenReadB) lenReadB = (int)file.Length;
                if (file.Length - streamRead < lenReadB) lenReadB = (int)file.Length - streamRead;
                Byte[] bReadFile = new byte[lenReadB];

                // Reads from the stream's current position rather than seeking to streamRead.
                // Callers must therefore pass a streamRead equal to the bytes taken by earlier
                // calls.
                int nFile = file.Read(bReadFile, 0, lenReadB);

                // Equals 16 plus the name bytes plus nFile, the total written into bytes 1 and 2.
                // For example, 16 + 26 + 982 = 1024.
                int y = 1 + nFile + 2 + 1 + 5 + (2 + fileNameDestByte.Length + 2 + 1) + 2;
                System.IO.MemoryStream stream = new System.IO.MemoryStream();

                Byte[] bWrite = null;
                //PutFINAL bit 1 bytes on last file put packet
                if (file.Length - streamRead - nFile <= 0)
                {
                    bWrite = new byte[1] { obex_put_final_bit };
                 }
                else
                {
                    bWrite = new byte[1] { obex_put };
                }
                 stream.Write(bWrite, 0, 1);
                //Length 2 bytes
                bWrite = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)y));
                stream.Write(bWrite, 0, 2);
                //header tag 0x01 Name. Destination file name
                bWrite = new byte[1] { obex_name };
                stream.Write(bWrite, 0, 1);
                //length,value
                bWrite = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(fileNameDestByte.Length + 3 + 2)));
                stream.Write(bWrite, 0, 2);
                //name value destination file
                stream.Write(fileNameDestByte, 0, fileNameDestByte.Length);
                bWrite = new byte[2] { 0x00, 0x00 };
                stream.Write(bWrite, 0, 2);

                //header tag header Length file lenght
                bWrite = new byte[1] { obex_length };
                stream.Write(bWrite, 0, 1);
                //length,value
                bWrite = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int32)file.Length));
                stream.Write(bWrite, 0, 4);

                //headerid body contain file
                if (file.Length - streamRead - nFile == 0)
                {
                    bWrite = new byte[1] { obex_end_body };
                }
                else
                {
                    bWrite = new byte[1] { obex_body };
                }

                stream.Write(bWrite, 0, 1);
                bWrite = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(nFile + 3)));
                stream.Write(bWrite, 0, 2);
                //value contains the file send
                stream.Write(bReadFile, 0, nFile);
                stream.Position = 0;
                // Form1 adds this to its streamRead after each packet.
                this._chunkReadFile = nFile;

                return stream.ToArray();
        }
        
        /// <summary>
        /// Decode A0 response packet
        /// </summary>
        /// <param name="bufferx"></param>
        /// <param name="numR"></param>
        /// <returns></returns>
        public int DecodeReceivedA0(byte[] bufferx, int numR)
        {
            // Reads the big-endian 16-bit value at offsets 5 and 6, where a connect reply shaped
            // like SuccessConnectPacket holds the maximum packet size. Bytes 04 00 give 1024. A
            // value with the top bit set comes back negative, and a buffer shorter than 7 bytes
            // sets error and returns 0. ReadResponsePacket rejects both.
            int p = 0;
            try
            {
                byte[] t4 = new byte[2];
                for (int i = 4; i < 6; i++)
                {
                    t4.SetValue(bufferx.GetValue(i + 1), i - 4);
                }

                p = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(t4, 0));
            }
            catch (Exception ex)
            {
                error =  "Error in response packet." + ex.Message;
                return 0;
            }
            return p;

        }

        public byte[] SuccessConnectPacket(Int16 mPacketSize)
        {
            // Same 7-byte layout as ConnectPacket, with the success opcode and the given size.
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            Byte[] bWrite = null;

            bWrite = new byte[1] { obex_ok };
            stream.Write(bWrite, 0, 1);
            bWrite = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)7));
            stream.Write(bWrite, 0, 2);

            bWrite = new byte[1] { obex_version };
            stream.Write(bWrite, 0, 1);
            bWrite = new byte[1] { obex_conn_flags };
            stream.Write(bWrite, 0, 1);

            bWrite = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(mPacketSize));
            stream.Write(bWrite, 0, 2);

            stream.Position = 0;
            return stream.ToArray();
        }

        public byte[] DisconnectPacket()
        {
            // Always 3 bytes: the opcode and a length of 3, giving 81 00 03.
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            Byte[] bWrite = null;

            bWrite = new byte[1] { obex_disconn };
            stream.Write(bWrite, 0, 1);
            bWrite = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)3));
            stream.Write(bWrite, 0, 2);

            stream.Position = 0;
            return stream.ToArray();
        }

        public string ErrorMes()
        {
            return error;
        }

        /// <summary>
        /// Open a file if not exists create the file otherwise open the file
        /// </summary>
        /// <param name="destNameR"></param>
        /// <returns></returns>
        public System.IO.FileStream FileStreamToSend(string destNameR)
        {
            // The picked path is opened for reading and stored in fileName, while destNameR is
            // kept as the destination name. Any result other than OK returns null.
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();

            ofd.FileName = destNameR;
            ofd.Title = "Open";
            ofd.Multiselect = false;

            if (ofd.ShowDialog() != DialogResult.OK) return null;
            string filename = ofd.FileName;
            FileInfo info = new System.IO.FileInfo(filename);
            System.IO.FileStream file = null;
            // A path that does not exist is created empty through OpenOrCreate; an existing one is
            // opened. Other readers are allowed in both cases.
            if (!info.Exists)
            {
                file = new System.IO.FileStream(filename, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read, 1024, false);

            }
            else
            {
                file = new System.IO.FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read, 1024, false);

            }
            _fileName = filename; 
            this.destName = destNameR; 
            return file;
        }

        /// <summary>
        /// Create put packet and send to serialport 1
        /// </summary>
        /// <param name="destName"></param>
        /// <param name="fileName"></param>
        /// <param name="file"></param>
        /// <param name="streamRead"></param>
        public void CreatePutPacketAndSend(SerialPort serialport1,
            string destName, string fileName, FileStream file, int streamRead)
        {
            // Nothing is written to the port here; the packet is only stored in conn and
            // connLength, and Form1 writes it. If PutPacket throws, a message box is shown and
            // conn keeps its previous packet.
            try
            {
                _conn = PutPacket(destName, this._fileName, file, streamRead);
            }
            catch (Exception e)
            {
                MessageBox.Show("Error in put packet:"  + e.Message);
            }
            _connLength = conn.Length;

        }

        /// <summary>
        /// Send init connect packet to comm port
        /// </summary>
        /// <param name="serialport1"></param>
        /// <returns></returns>
        public bool Connect(SerialPort serialport1)
        {

            // COM0 is the value Form1's constructor sets before a port is picked.
            if (serialport1.PortName == "COM0")
            {
                MessageBox.Show("Select comm port!");
                return false;

            }

            //open serial port 
            bool ok = OpenSerialPort(serialport1);
              if (!ok) return false;

             //make packet connect;
              try
              {

                  // The packet is built but not sent; Form1 writes conn to the port.
                  _conn = ConnectPacket();
                  _connLength = conn.Length;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Can not connect to remote service. (Remote not listen?)." + ErrorMes() + ex.Message);
                return false;
            }
            return true;

        }

        /// <summary>
        /// Check remote has accept the connect packet 0
        /// If Ok get the remote device max packet lenth value and
        /// create packet put file and send to comm port.
        /// </summary>
        /// <param name="serialport1"></param>
        /// <returns></returns>
        public bool ConnectResponse (SerialPort serialport1)
        {
            // Used both for the connect reply and for the reply to the final put packet.
            if (!this.ReadResponsePacket(serialport1))
            {
                MessageBox.Show("Did not received response Ok from server.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Read the first 7 bytes of the packet in one or two blocks.
        /// Then reads according to client requirement.
        /// </summary>
        /// <param name="serialport1"></param>
        /// <returns></returns>
        private bool ReadResponsePacket(SerialPort serialport1)
        {
            // Polls until at least 3 bytes are waiting; after 30 seconds it gives up and returns
            // false.
            DateTime timeout = DateTime.Now.AddMilliseconds(responseTimeout);
            while (serialport1.BytesToRead < 3)
            {
                if (DateTime.Now > timeout) return false;
                Thread.Sleep(10);
            }

            Byte[] readBuffer = new Byte[7];
            // Only 3 bytes are known to be waiting, so n can be anything from 3 to 7.
            int n = serialport1.Read(readBuffer, 0, 7);
            byte[] t2 = new byte[2];
            for (int i = 0; i < 2; i++)
            {
                t2.SetValue(readBuffer.GetValue(i + 1), i);
            }
            // Bytes 1 and 2 hold the big-endian length of the whole reply.
            Int16 packetLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(t2, 0));
            _connLength = n;

            // A bare 3-byte success reply, A0 00 03, is accepted as it is, with no packet size to
            // read.
            if (packetLength == 3 && (readBuffer[0] == obex_ok))
            {
                 _conn = readBuffer;
                return true;

            }

            // One more Read tops the buffer up toward 7 bytes; it can still return fewer than
            // asked.
            if (n < 7)
            {
                n += serialport1.Read(readBuffer, n, 7 - n);
            }
            _connLength = n;

            if (readBuffer[0] == obex_ok)
            {
                int p = DecodeReceivedA0(readBuffer, 6);

                if (p > 0)
                {
                    mPacketSize = System.Convert.ToInt16(p);

                    
                    // A reply longer than 7 bytes has its rest read into the enlarged buffer. A
                    // length of 10 resizes to 10 and reads 3 more.
                    if (packetLength > 7)
                    {
                        Array.Resize(ref readBuffer, packetLength);
                        n = serialport1.Read(readBuffer, 7, packetLength - 7);
                         _connLength += n;
                    }
                    
                    _conn = readBuffer;
                    return true;
                }
                else
                {
                    MessageBox.Show("Not connected. Error in response packet.Try again.");
                    return false;
                }
             }
            // Any first byte other than the success opcode counts as failure.
            return false;

        }

        /// <summary>
        /// Check response 0xa0 or continue 0x90
        /// </summary>
        /// <param name="serialport1"></param>
        /// <returns></returns>
        public bool Receive(SerialPort serialport1)
        {
            //read up to 1024 bytes 0xA0 or 0x90
            DateTime timeout = DateTime.Now.AddMilliseconds(responseTimeout);
            // Same 30-second wait for 3 bytes. One Read then takes whatever is available, up to
            // packetSize bytes.
            while (serialport1.BytesToRead < 3)
            {
                if (DateTime.Now > timeout) return false;
                Thread.Sleep(10);
            }
            Byte[] readBuffer = new Byte[packetSize];
            int n = serialport1.Read(readBuffer, 0, readBuffer.Length);
             _connLength = n;

            // A success reply returns false so that Form1's send loop stops. Only 0x90 returns
            // true and asks for the next put packet.
            if (readBuffer[0] == obex_ok)
            {
                _conn = readBuffer;
                return false;
            }
            if (readBuffer[0] == obex_continue)
            {
                _conn = readBuffer;
                return true;
            }

            return false;

        }

        #endregion Methods 
    }

}
