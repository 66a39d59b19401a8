// Stand-in for the brick library's enums: the values of the brick's wire format.
using System;

namespace Lego.Ev3.Core
{
    public enum CommandType : byte
    {
        DirectReply = 0x00,
        DirectNoReply = 0x80,
        SystemReply = 0x01,
        SystemNoReply = 0x81
    }

    public enum ReplyType : byte
    {
        DirectReply = 0x02,
        SystemReply = 0x03,
        DirectReplyError = 0x04,
        SystemReplyError = 0x05
    }

    /// <summary>
    /// Holds six opcodes only; the library's SystemOpcode also names the brick's other system
    /// commands, such as ContinueListFiles and ContinueGetFile.
    /// </summary>
    public enum SystemOpcode : byte
    {
        BeginDownload = 0x92,
        ContinueDownload = 0x93,
        BeginGetFile = 0x96,
        ListFiles = 0x99,
        CreateDirectory = 0x9B,
        DeleteFile = 0x9C
    }

    public enum SystemReplyStatus : byte
    {
        Success = 0x00,
        UnknownHandle = 0x01,
        HandleNotReady = 0x02,
        CorruptFile = 0x03,
        NoHandlesAvailable = 0x04,
        NoPermission = 0x05,
        IllegalPath = 0x06,
        FileExists = 0x07,
        EndOfFile = 0x08,
        SizeError = 0x09,
        UnknownError = 0x0A,
        IllegalFilename = 0x0B,
        IllegalConnection = 0x0C
    }

    [Flags]
    public enum OutputPort
    {
        A = 0x01,
        B = 0x02,
        C = 0x04,
        D = 0x08
    }

    public enum InputPort
    {
        One = 0,
        Two = 1,
        Three = 2,
        Four = 3,
        A = 16,
        B = 17,
        C = 18,
        D = 19
    }

    public enum LedPattern
    {
        Black = 0,
        Green = 1,
        Red = 2,
        Orange = 3,
        GreenFlash = 4,
        RedFlash = 5,
        OrangeFlash = 6,
        GreenPulse = 7,
        RedPulse = 8,
        OrangePulse = 9
    }

    public enum Polarity
    {
        Backward = -1,
        Opposite = 0,
        Forward = 1
    }
}
