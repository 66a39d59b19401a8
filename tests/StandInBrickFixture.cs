using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Lego.Ev3.Core;
using StandInBrick;

namespace BrickPeek.Tests
{
    /// <summary>
    /// The stand-in brick on 127.0.0.1:5555, serving a new folder; port Two reads 42 percent.
    /// </summary>
    public sealed class StandInBrickFixture : IDisposable
    {
        public StandInBrickFixture()
        {
            var folder = Path.Combine(Path.GetTempPath(), "brickpeek-tests-" + Guid.NewGuid().ToString("N"));
            this.Server = new BrickServer(folder, new Dictionary<InputPort, int> { [InputPort.Two] = 42 }, TextWriter.Null);
            this.Server.Start(IPAddress.Loopback, 5555);
        }

        public BrickServer Server { get; }

        public void Dispose()
        {
            this.Server.Stop();
            Directory.Delete(this.Server.RootFolder, true);
        }
    }

    /// <summary>
    /// The Wi-Fi link to the stand-in brick, keeping a copy of each request it sends.
    /// </summary>
    public sealed class RecordingLink : ICommunication
    {
        private readonly Lego.Ev3.Desktop.NetworkCommunication _link = new Lego.Ev3.Desktop.NetworkCommunication(IPAddress.Loopback.ToString());

        public List<byte[]> Sent { get; } = new List<byte[]>();

        public void Connect() => _link.Connect();

        public void Disconnect() => _link.Disconnect();

        public void Write(byte[] packet)
        {
            this.Sent.Add(packet);
            _link.Write(packet);
        }

        public byte[] Read() => _link.Read();
    }
}
