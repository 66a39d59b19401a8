// Stand-in for the EV3 brick: answers the brick's system commands on a local folder, prints each
// direct command as a line of hex and answers the firmware version and the ready percent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Lego.Ev3.Core;

namespace StandInBrick
{
    public class BrickServer
    {
        /// <summary>
        /// A fixed string whatever is asked, where a real brick answers with the version of the
        /// firmware it runs.
        /// </summary>
        public const string FirmwareVersion = "StandIn 1.0";

        private const string BrickRoot = "/home/root/lms2012";
        private static readonly string[] BrickFolders = { "apps", "prjs", "tools", "sys", "source" };

        private readonly IDictionary<InputPort, int> _readyPercents;
        private readonly TextWriter _console;
        private TcpListener _listener;

        public BrickServer(string folder, IDictionary<InputPort, int> readyPercents, TextWriter console)
        {
            this.RootFolder = Path.GetFullPath(folder);
            foreach (var name in BrickFolders)
                Directory.CreateDirectory(Path.Combine(this.RootFolder, name));
            _readyPercents = readyPercents;
            _console = TextWriter.Synchronized(console);
        }

        public string RootFolder { get; }

        /// <summary>
        /// Listens and serves each connection on a thread of its own, several at once.
        /// </summary>
        public void Start(IPAddress address, int port)
        {
            _listener = new TcpListener(address, port);
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Factory.StartNew(() => this.Serve(client), TaskCreationOptions.LongRunning);
                }
            });
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            var downloads = new Dictionary<byte, Download>();
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte[] request;
                    while ((request = ReadPacket(stream)) != null)
                    {
                        var reply = this.Answer(request, downloads);
                        if (reply != null)
                            stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException)
                {
                    // The other side went away.
                }
                finally
                {
                    foreach (var download in downloads.Values)
                        download.File.Dispose();
                }
            }
        }

        private static byte[] ReadPacket(Stream stream)
        {
            var size = new byte[2];
            if (!ReadExactly(stream, size, 0, 2))
                return null;
            var packet = new byte[2 + BitConverter.ToUInt16(size, 0)];
            Array.Copy(size, packet, 2);
            return ReadExactly(stream, packet, 2, packet.Length - 2) ? packet : null;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var read = stream.Read(buffer, offset, count);
                if (read == 0)
                    return false;
                offset += read;
                count -= read;
            }
            return true;
        }

        /// <summary>
        /// The reply to a request, or null where it asks for none.
        /// </summary>
        private byte[] Answer(byte[] request, Dictionary<byte, Download> downloads)
        {
            var type = (CommandType)request[4];
            byte[] reply;
            if (type == CommandType.DirectReply || type == CommandType.DirectNoReply)
            {
                // Direct commands are only printed, not run, so no motor turns and no sound or
                // light changes, where a real brick runs the bytecodes. Only the two reads in
                // AnswerDirect get values, and every other global stays zero.
                _console.WriteLine(BitConverter.ToString(request, 4).Replace('-', ' '));
                reply = this.AnswerDirect(request);
            }
            else
            {
                reply = this.AnswerSystem(request, downloads);
            }

            if (type == CommandType.DirectNoReply || type == CommandType.SystemNoReply)
                return null;
            var packet = new byte[reply.Length + 4];
            BitConverter.GetBytes((ushort)(reply.Length + 2)).CopyTo(packet, 0);
            Array.Copy(request, 2, packet, 2, 2);
            reply.CopyTo(packet, 4);
            return packet;
        }

        /// <summary>
        /// Type and globals: the globals that the header asks for, filled for the two operations
        /// that read a value, zero for any other.
        /// </summary>
        private byte[] AnswerDirect(byte[] request)
        {
            var globals = new byte[1 + (BitConverter.ToUInt16(request, 5) & 0x3FF)];
            globals[0] = (byte)ReplyType.DirectReply;
            var position = 9;
            if (request.Length > 8 && request[7] == 0x81 && request[8] == 0x0A)
            {
                // Firmware version: length, global.
                var length = ReadParameter(request, ref position);
                var offset = 1 + ReadParameter(request, ref position);
                var version = Encoding.ASCII.GetBytes(FirmwareVersion);
                Array.Copy(version, 0, globals, offset, Math.Min(version.Length, Math.Min(length - 1, globals.Length - offset - 1)));
            }
            else if (request.Length > 8 && request[7] == 0x99 && request[8] == 0x1B)
            {
                // Ready percent: layer, port, type, mode, count, global.
                ReadParameter(request, ref position);
                var port = (InputPort)ReadParameter(request, ref position);
                for (int i = 0; i < 3; i++)
                    ReadParameter(request, ref position);
                var offset = 1 + ReadParameter(request, ref position);
                // The percent comes from the table given to the constructor, and is 0 for a port
                // not in it, where a real brick reads the sensor or motor on that port.
                globals[offset] = (byte)(_readyPercents.TryGetValue(port, out var percent) ? percent : 0);
            }
            return globals;
        }

        /// <summary>
        /// A constant's value, or a variable's offset.
        /// </summary>
        private static int ReadParameter(byte[] request, ref int position)
        {
            var first = request[position++];
            if ((first & 0x80) == 0)
            {
                if ((first & 0x40) != 0)
                    return first & 0x1F;
                return (first & 0x20) != 0 ? (first & 0x3F) - 64 : first & 0x3F;
            }

            int value;
            switch (first & 0x07)
            {
                case 1:
                    value = (sbyte)request[position];
                    position += 1;
                    break;
                case 2:
                    value = BitConverter.ToInt16(request, position);
                    position += 2;
                    break;
                default:
                    value = BitConverter.ToInt32(request, position);
                    position += 4;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Type, opcode, status and data.
        /// </summary>
        private byte[] AnswerSystem(byte[] request, Dictionary<byte, Download> downloads)
        {
            var opcode = (SystemOpcode)request[5];
            var status = SystemReplyStatus.Success;
            var data = new byte[0];
            try
            {
                switch (opcode)
                {
                    case SystemOpcode.ListFiles:
                        data = this.ReadAll(request, this.Resolve(ReadPath(request, 8)), true, out status);
                        break;
                    case SystemOpcode.BeginGetFile:
                        data = this.ReadAll(request, this.Resolve(ReadPath(request, 8)), false, out status);
                        break;
                    case SystemOpcode.BeginDownload:
                        data = new[] { BeginDownload(this.Resolve(ReadPath(request, 10)), BitConverter.ToUInt32(request, 6), downloads) };
                        break;
                    case SystemOpcode.ContinueDownload:
                        data = new[] { request[6] };
                        status = ContinueDownload(request, downloads);
                        break;
                    case SystemOpcode.CreateDirectory:
                        status = CreateDirectory(this.Resolve(ReadPath(request, 6)));
                        break;
                    case SystemOpcode.DeleteFile:
                        status = Delete(this.Resolve(ReadPath(request, 6)));
                        break;
                    default:
                        // Any other opcode gets UnknownError, ContinueListFiles and
                        // ContinueGetFile among them, which a real brick serves.
                        status = SystemReplyStatus.UnknownError;
                        break;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                status = SystemReplyStatus.IllegalPath;
                data = new byte[0];
            }

            var isError = status != SystemReplyStatus.Success && status != SystemReplyStatus.EndOfFile;
            var reply = new byte[3 + data.Length];
            reply[0] = (byte)(isError ? ReplyType.SystemReplyError : ReplyType.SystemReply);
            reply[1] = (byte)opcode;
            reply[2] = (byte)status;
            data.CopyTo(reply, 3);
            return reply;
        }

        private static string ReadPath(byte[] request, int start)
        {
            var end = Array.IndexOf(request, (byte)0, start);
            return Encoding.UTF8.GetString(request, start, (end < 0 ? request.Length : end) - start);
        }

        /// <summary>
        /// The local path of a brick path: absolute under /home/root/lms2012, or relative to its
        /// sys folder. A path outside the served folder is illegal.
        /// </summary>
        private string Resolve(string brickPath)
        {
            string local;
            if (brickPath.StartsWith("/"))
            {
                if (brickPath != BrickRoot && !brickPath.StartsWith(BrickRoot + "/"))
                    throw new IOException("Outside the brick's files: " + brickPath);
                local = this.RootFolder + "/" + brickPath.Substring(BrickRoot.Length);
            }
            else
            {
                local = Path.Combine(this.RootFolder, "sys", brickPath);
            }

            local = Path.GetFullPath(local).TrimEnd(Path.DirectorySeparatorChar);
            if (local != this.RootFolder && !local.StartsWith(this.RootFolder + Path.DirectorySeparatorChar))
                throw new IOException("Outside the brick's files: " + brickPath);
            return local;
        }

        /// <summary>
        /// A folder listing or a file, as much as the request's max bytes and one reply hold:
        /// size(4), handle(1) and the bytes. EndOfFile when the bytes reach the end.
        /// </summary>
        private byte[] ReadAll(byte[] request, string path, bool listing, out SystemReplyStatus status)
        {
            var content = listing ? Encoding.UTF8.GetBytes(List(path)) : File.ReadAllBytes(path);
            var count = Math.Min(content.Length, Math.Min((int)BitConverter.ToUInt16(request, 6), ushort.MaxValue - 10));
            status = count == content.Length ? SystemReplyStatus.EndOfFile : SystemReplyStatus.Success;

            // The handle byte stays 0 and nothing is kept for a later request, so the rest of a
            // longer listing or file cannot be fetched; a real brick gives a handle that
            // ContinueListFiles or ContinueGetFile go on from.
            var data = new byte[5 + count];
            BitConverter.GetBytes(content.Length).CopyTo(data, 0);
            Array.Copy(content, 0, data, 5, count);
            return data;
        }

        private static string List(string path)
        {
            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException(path);

            var list = new StringBuilder("./\n../\n");
            foreach (var folder in Directory.GetDirectories(path).OrderBy(p => p, StringComparer.Ordinal))
                list.Append(Path.GetFileName(folder)).Append("/\n");
            foreach (var file in Directory.GetFiles(path).OrderBy(p => p, StringComparer.Ordinal))
            {
                var content = File.ReadAllBytes(file);
                list.Append(Convert.ToHexString(MD5.HashData(content))).Append(' ')
                    .Append(content.Length.ToString("X8")).Append(' ')
                    .Append(Path.GetFileName(file)).Append('\n');
            }
            return list.ToString();
        }

        private static byte BeginDownload(string path, uint size, Dictionary<byte, Download> downloads)
        {
            byte handle = 0;
            while (downloads.ContainsKey(handle))
                handle++;
            var file = File.Create(path);
            if (size == 0)
                file.Dispose();
            else
                downloads[handle] = new Download { File = file, Remaining = size };
            return handle;
        }

        private static SystemReplyStatus ContinueDownload(byte[] request, Dictionary<byte, Download> downloads)
        {
            if (!downloads.TryGetValue(request[6], out var download))
                return SystemReplyStatus.UnknownHandle;

            var count = request.Length - 7;
            if (count > download.Remaining)
                return SystemReplyStatus.SizeError;
            download.File.Write(request, 7, count);
            download.Remaining -= (uint)count;
            if (download.Remaining > 0)
                return SystemReplyStatus.Success;

            download.File.Dispose();
            downloads.Remove(request[6]);
            return SystemReplyStatus.EndOfFile;
        }

        private static SystemReplyStatus CreateDirectory(string path)
        {
            if (Directory.Exists(path) || File.Exists(path))
                return SystemReplyStatus.FileExists;
            if (!Directory.Exists(Path.GetDirectoryName(path)))
                return SystemReplyStatus.IllegalPath;
            Directory.CreateDirectory(path);
            return SystemReplyStatus.Success;
        }

        /// <summary>
        /// Removes a file or an empty folder.
        /// </summary>
        private static SystemReplyStatus Delete(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
            else if (!Directory.Exists(path))
                return SystemReplyStatus.IllegalPath;
            else if (Directory.EnumerateFileSystemEntries(path).Any())
                return SystemReplyStatus.NoPermission;
            else
                Directory.Delete(path);
            return SystemReplyStatus.Success;
        }

        private class Download
        {
            public FileStream File;
            public uint Remaining;
        }
    }
}
