/*
 * Tests drive Form1 and TransferSerial against a serial device; the device's port name and its
 * save folder come from the OBEX_PORT and OBEX_RECEIVED environment variables. Transfer tests go
 * through a helper that connects, runs the job and disconnects on a background task, with a time
 * limit. Each test writes a repeatable pseudo-random file and then checks packet sizes, reply
 * codes or the bytes the device saved. The packet-shape test builds PUT packets without opening
 * any port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SimpleTranFile.Tests
{
    /// <summary>
    /// Runs through stubs/serial-line.sh, which links the device's port as
    /// OBEX_PORT and has the device save what it receives in OBEX_RECEIVED.
    /// </summary>
    public class TransferTests
    {
        private readonly string portName = Environment.GetEnvironmentVariable("OBEX_PORT");
        private readonly string received = Environment.GetEnvironmentVariable("OBEX_RECEIVED");

        [Fact]
        public void MainWindowListsTheDevicePort()
        {
            using (Form1 form = new Form1())
            {
                form.Show();
                // The Controls indexer finds the list by its control name.
                ListBox ports = (ListBox)form.Controls["listBox1"];
                Assert.Contains(portName, ports.Items.Cast<string>());
            }
        }

        [Fact]
        public void SendsAFileOfSeveralPutsWholeInTheDevicePacketSize()
        {
            byte[] content = TestFile(1300, out string source);
            string copy = Path.Combine(received, "several.bin");
            File.Delete(copy);
            List<int> packets = new List<int>();

            ConnectedWithinSeconds(30, (port, tra) =>
            {
                using (FileStream file = File.OpenRead(source))
                {
                    int streamRead = 0;
                    bool transfering;
                    do
                    {
                        // The device keeps only the part of the Name after the last slash or
                        // backslash, so this file is saved as several.bin in the received folder.
                        tra.CreatePutPacketAndSend(port, @"C:\several.bin", source, file, streamRead);
                        port.Write(tra.conn, 0, tra.connLength);
                        streamRead += tra.chunkReadFile;
                        packets.Add(tra.connLength);
                        // Because of the short-circuit in the loop condition, Receive is not
                        // called after the last packet, so the final reply stays unread for
                        // ConnectResponse below.
                        transfering = file.Length - streamRead > 0;
                    } while (transfering && tra.Receive(port));
                    Assert.True(tra.ConnectResponse(port));
                }
            });

            // Each recorded length covers headers plus body, so the first two packets fill the 512
            // the device advertised in its CONNECT reply and the third carries the rest of the
            // 1300 bytes.
            Assert.Equal(new[] { 512, 512, 408 }, packets);
            Assert.Equal(content, File.ReadAllBytes(copy));
        }

        [Fact]
        public void ReceiveContinuesOnlyOn90()
        {
            TestFile(600, out string source);

            ConnectedWithinSeconds(60, (port, tra) =>
            {
                using (FileStream file = File.OpenRead(source))
                {
                    tra.CreatePutPacketAndSend(port, "two.bin", source, file, 0);
                    port.Write(tra.conn, 0, tra.connLength);
                    Assert.True(tra.Receive(port));
                    // The device answers 0x90 to a non-final PUT. Receive returns true for it and
                    // leaves the reply in conn.
                    Assert.Equal(0x90, tra.conn[0]);

                    tra.CreatePutPacketAndSend(port, "two.bin", source, file, tra.chunkReadFile);
                    port.Write(tra.conn, 0, tra.connLength);
                    // The final PUT gets 0xA0, so Receive returns false but still stores the
                    // reply.
                    Assert.False(tra.Receive(port));
                    Assert.Equal(0xA0, tra.conn[0]);

                    // nothing was sent, so no answer comes
                    Assert.False(tra.Receive(port));
                }
            });
        }

        [Fact]
        public void PutPacketLengthCountsItsBytesAndOnlyTheLastIsFinal()
        {
            TestFile(1500, out string source);
            TransferSerial tra = new TransferSerial();

            using (FileStream file = File.OpenRead(source))
            {
                byte[] first = tra.PutPacket("a.bin", source, file, 0);
                int firstBody = tra.chunkReadFile;
                byte[] last = tra.PutPacket("a.bin", source, file, firstBody);

                // The body header is the last header in the packet, so its id sits 3 bytes (id
                // plus length) before the body bytes at the end.
                Assert.Equal(new byte[] { 0x02, 0x48 }, new[] { first[0], first[first.Length - firstBody - 3] });
                Assert.Equal(new byte[] { 0x82, 0x49 }, new[] { last[0], last[last.Length - (1500 - firstBody) - 3] });
                Assert.Equal(first.Length, first[1] << 8 | first[2]);
                Assert.Equal(last.Length, last[1] << 8 | last[2]);
            }
        }

        private static byte[] TestFile(int length, out string path)
        {
            byte[] content = new byte[length];
            // Seeding with the length gives the same content for the same size on every run.
            new Random(length).NextBytes(content);
            path = Path.GetTempFileName();
            File.WriteAllBytes(path, content);
            return content;
        }

        /// <summary>
        /// Connects to the device as SendOBEX does, runs the job, disconnects.
        /// Fails when the device leaves the program waiting.
        /// </summary>
        private void ConnectedWithinSeconds(int seconds, Action<SerialPort, TransferSerial> job)
        {
            SerialPort port = new SerialPort(portName);
            TransferSerial tra = new TransferSerial();
            Task run = Task.Run(() =>
            {
                Assert.True(tra.Connect(port));
                port.Write(tra.conn, 0, tra.connLength);
                Assert.True(tra.ConnectResponse(port));
                job(port, tra);
                byte[] disconn = tra.DisconnectPacket();
                port.Write(disconn, 0, disconn.Length);
                port.Close();
            });
            // Wait returns false on timeout, and the task then keeps running. If an assertion
            // inside the task fails, Wait throws that failure as an AggregateException.
            Assert.True(run.Wait(TimeSpan.FromSeconds(seconds)), "The device did not answer.");
        }
    }
}
