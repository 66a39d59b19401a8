// Stand-in for the brick library's SystemCommand: the file operations that BrickHelper calls.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Lego.Ev3.Core
{
    public class SystemCommand
    {
        /// <summary>
        /// The file bytes that one ContinueDownload request carries.
        /// </summary>
        private const int ChunkSize = 1000;

        private readonly Brick _brick;

        internal SystemCommand(Brick brick)
        {
            _brick = brick;
        }

        public Task CreateDirectoryAsync(string devicePath)
        {
            return this.SendPathCommand(SystemOpcode.CreateDirectory, devicePath);
        }

        /// <summary>
        /// Deletes a file or an empty folder.
        /// </summary>
        public Task DeleteFileAsync(string devicePath)
        {
            return this.SendPathCommand(SystemOpcode.DeleteFile, devicePath);
        }

        /// <summary>
        /// Reads the local file and sends it to the brick with BeginDownload, then its bytes in
        /// ContinueDownload requests, all in one queued operation.
        /// </summary>
        public Task CopyFileAsync(string localPath, string devicePath)
        {
            return _brick.Enqueue(() =>
            {
                var data = File.ReadAllBytes(localPath);

                var begin = new Command(CommandType.SystemReply);
                begin.AddOpcode(SystemOpcode.BeginDownload);
                begin.AddRawParameter((uint)data.Length);
                begin.AddRawParameter(devicePath);
                this.SendChecked(begin);
                var handle = begin.Response.Data[0];

                for (int offset = 0; offset < data.Length; offset += ChunkSize)
                {
                    var next = new Command(CommandType.SystemReply);
                    next.AddOpcode(SystemOpcode.ContinueDownload);
                    next.AddRawBytes(handle);
                    next.AddRawBytes(data, offset, Math.Min(ChunkSize, data.Length - offset));
                    this.SendChecked(next);
                }
            });
        }

        private Task SendPathCommand(SystemOpcode opcode, string devicePath)
        {
            var command = new Command(CommandType.SystemReply);
            command.AddOpcode(opcode);
            command.AddRawParameter(devicePath);
            return _brick.SendCommandAsyncInternal(command);
        }

        /// <summary>
        /// A download goes on only while the brick accepts it.
        /// </summary>
        private void SendChecked(Command command)
        {
            _brick.Send(command);
            if (command.Response.ReplyType == ReplyType.SystemReplyError)
                throw new IOException("The brick refused the download: " + command.Response.SystemReplyStatus);
        }
    }
}
