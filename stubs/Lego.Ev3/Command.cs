// Stand-in for the brick library's Command and Response: builds a request packet and reads its
// reply, in the brick's wire format (all numbers little-endian).
using System;
using System.Collections.Generic;
using System.Text;

namespace Lego.Ev3.Core
{
    /// <summary>
    /// One request to the brick: len(2) counter(2) type(1), then the opcode and its payload, or for
    /// a direct command the header and the bytecodes.
    /// </summary>
    public class Command
    {
        private readonly List<byte> _body = new List<byte>();

        public Command(CommandType type) : this(type, 0)
        {
        }

        /// <summary>
        /// A direct command starts with its header: the global bytes its reply holds.
        /// </summary>
        internal Command(CommandType type, int globalSize)
        {
            this.CommandType = type;
            if (type == CommandType.DirectReply || type == CommandType.DirectNoReply)
                this.AddRawParameter((ushort)(globalSize & 0x3FF));
        }

        public CommandType CommandType { get; }

        /// <summary>
        /// The reply, set once it has arrived; null for a request that asks for none.
        /// </summary>
        public Response Response { get; internal set; }

        internal bool ExpectsReply
        {
            get { return this.CommandType == CommandType.DirectReply || this.CommandType == CommandType.SystemReply; }
        }

        public void AddOpcode(SystemOpcode opcode)
        {
            _body.Add((byte)opcode);
        }

        public void AddRawParameter(ushort value)
        {
            _body.AddRange(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// A path or name: its bytes and a closing 0.
        /// </summary>
        public void AddRawParameter(string value)
        {
            _body.AddRange(Encoding.UTF8.GetBytes(value));
            _body.Add(0);
        }

        internal void AddRawParameter(uint value)
        {
            _body.AddRange(BitConverter.GetBytes(value));
        }

        internal void AddRawBytes(params byte[] bytes)
        {
            _body.AddRange(bytes);
        }

        internal void AddRawBytes(byte[] bytes, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
                _body.Add(bytes[i]);
        }

        /// <summary>
        /// A bytecode constant: -31..31 in one byte, else 0x81, 0x82 or 0x83 and 1, 2 or 4 bytes.
        /// </summary>
        internal void AddParameter(int value)
        {
            if (value >= -31 && value <= 31)
            {
                _body.Add((byte)(value & 0x3F));
            }
            else if (value >= sbyte.MinValue && value <= sbyte.MaxValue)
            {
                _body.Add(0x81);
                _body.Add((byte)value);
            }
            else if (value >= short.MinValue && value <= short.MaxValue)
            {
                _body.Add(0x82);
                _body.AddRange(BitConverter.GetBytes((short)value));
            }
            else
            {
                _body.Add(0x83);
                _body.AddRange(BitConverter.GetBytes(value));
            }
        }

        /// <summary>
        /// A bytecode string: 0x84, its bytes and a closing 0.
        /// </summary>
        internal void AddParameter(string value)
        {
            _body.Add(0x84);
            this.AddRawParameter(value);
        }

        /// <summary>
        /// The global variable at the given offset (below 32), where the brick puts a reply value.
        /// </summary>
        internal void AddGlobalIndex(int offset)
        {
            _body.Add((byte)(0x60 | offset));
        }

        internal byte[] ToBytes(ushort counter)
        {
            var packet = new List<byte>(_body.Count + 5);
            packet.AddRange(BitConverter.GetBytes((ushort)(_body.Count + 3)));
            packet.AddRange(BitConverter.GetBytes(counter));
            packet.Add((byte)this.CommandType);
            packet.AddRange(_body);
            return packet.ToArray();
        }
    }

    /// <summary>
    /// A reply: len(2) counter(2) type(1), then for a system reply the opcode, the status and the
    /// data, for a direct reply the global bytes.
    /// </summary>
    public class Response
    {
        internal Response(byte[] packet)
        {
            this.ReplyType = (ReplyType)packet[4];
            var dataStart = 5;
            if (this.ReplyType == ReplyType.SystemReply || this.ReplyType == ReplyType.SystemReplyError)
            {
                this.SystemReplyStatus = (SystemReplyStatus)packet[6];
                dataStart = 7;
            }

            this.Data = new byte[packet.Length - dataStart];
            Array.Copy(packet, dataStart, this.Data, 0, this.Data.Length);
        }

        public ReplyType ReplyType { get; }

        public SystemReplyStatus SystemReplyStatus { get; }

        public byte[] Data { get; }
    }
}
