// Stand-in for the device at the other end of the serial line: a phone's
// OBEX receiver. It reads packets on stdin and answers on stdout (socat joins
// both to the pseudo-terminal), with lengths high byte first as OBEX has them.
// Like a slow line, it sends the CONNECT reply in two parts. On the final PUT it
// writes the received body to a file, named by the last part of the Name header,
// in the folder given as its argument.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace ObexDevice
{
    static class Program
    {
        private const short maxPacketSize = 512;

        static int Main(string[] args)
        {
            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            MemoryStream body = new MemoryStream();
            string name = "";
            byte[] head = new byte[3];

            while (ReadFully(input, head, 3))
            {
                int length = head[1] << 8 | head[2];
                byte[] packet = new byte[Math.Max(length, 3)];
                Array.Copy(head, packet, 3);
                if (!ReadFully(input, packet, packet.Length - 3, 3)) break;

                byte[] reply = null;
                switch (packet[0])
                {
                    case 0x80:
                        body.SetLength(0);
                        output.Write(new byte[] { 0xA0, 0, 7, 0x10, 0x00 }, 0, 5);
                        output.Flush();
                        Thread.Sleep(100);
                        reply = new byte[] { maxPacketSize >> 8, maxPacketSize & 0xFF };
                        break;
                    case 0x02:
                    case 0x82:
                        name = ReadHeaders(packet, body, name);
                        if (packet[0] == 0x02)
                        {
                            reply = new byte[] { 0x90, 0, 3 };
                            break;
                        }
                        string file = name.Substring(name.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                        File.WriteAllBytes(Path.Combine(args[0], file), body.ToArray());
                        body.SetLength(0);
                        reply = new byte[] { 0xA0, 0, 3 };
                        break;
                }
                // Any other opcode, DISCONNECT (0x81) included, gets no answer in this stub,
                // whereas an OBEX server answers every request.
                if (reply == null) continue;
                output.Write(reply, 0, reply.Length);
                output.Flush();
            }
            return 0;
        }

        /// <summary>
        /// Reads the headers after the opcode and length: Name (0x01), Length (0xC3),
        /// Body and End of Body (0x48, 0x49). Returns the name, or the one before.
        /// </summary>
        private static string ReadHeaders(byte[] packet, MemoryStream body, string name)
        {
            int i = 3;
            while (i < packet.Length)
            {
                byte id = packet[i];
                if ((id & 0xC0) == 0xC0) { i += 5; continue; }
                if ((id & 0xC0) == 0x80) { i += 2; continue; }
                int length = packet[i + 1] << 8 | packet[i + 2];
                if (id == 0x01) name = Encoding.BigEndianUnicode.GetString(packet, i + 3, length - 3).TrimEnd('\0');
                if (id == 0x48 || id == 0x49) body.Write(packet, i + 3, length - 3);
                i += length;
            }
            return name;
        }

        private static bool ReadFully(Stream input, byte[] buffer, int count, int offset = 0)
        {
            while (count > 0)
            {
                int n = input.Read(buffer, offset, count);
                if (n <= 0) return false;
                offset += n;
                count -= n;
            }
            return true;
        }
    }
}
