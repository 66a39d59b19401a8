// Stand-in for the brick library's DirectCommand: each call sends the bytecodes of one brick
// operation; only the firmware version and the ready percent ask for a reply.
using System;
using System.Text;
using System.Threading.Tasks;

namespace Lego.Ev3.Core
{
    public class DirectCommand
    {
        private const int Layer = 0;
        private const int FirmwareVersionLength = 16;

        private readonly Brick _brick;

        internal DirectCommand(Brick brick)
        {
            _brick = brick;
        }

        public Task StopMotorAsync(OutputPort ports, bool brake)
        {
            return this.SendMotorCommand(0xA3, ports, brake ? 1 : 0);
        }

        /// <summary>
        /// Sets the power of the given motors; StartMotorAsync sets them running.
        /// </summary>
        public Task TurnMotorAtPowerAsync(OutputPort ports, int power)
        {
            // A power outside -100..100 is sent as given here, unlike the library's command, which
            // throws ArgumentException for it.
            return this.SendMotorCommand(0xA4, ports, power);
        }

        public Task StartMotorAsync(OutputPort ports)
        {
            return this.SendMotorCommand(0xA6, ports);
        }

        public Task SetMotorPolarityAsync(OutputPort ports, Polarity polarity)
        {
            return this.SendMotorCommand(0xA7, ports, (int)polarity);
        }

        public Task StepMotorAtPowerAsync(OutputPort ports, int power, uint rampUpSteps, uint constantSteps, uint rampDownSteps, bool brake)
        {
            return this.SendMotorCommand(0xAC, ports, power, (int)rampUpSteps, (int)constantSteps, (int)rampDownSteps, brake ? 1 : 0);
        }

        public Task TurnMotorAtPowerForTimeAsync(OutputPort ports, int power, uint msRampUp, uint msConstant, uint msRampDown, bool brake)
        {
            return this.SendMotorCommand(0xAD, ports, power, (int)msRampUp, (int)msConstant, (int)msRampDown, brake ? 1 : 0);
        }

        public Task ClearAllDevicesAsync()
        {
            var command = new Command(CommandType.DirectNoReply);
            command.AddRawBytes(0x99, 0x0A);
            command.AddParameter(Layer);
            return _brick.SendCommandAsyncInternal(command);
        }

        public Task SetLedPatternAsync(LedPattern pattern)
        {
            var command = new Command(CommandType.DirectNoReply);
            command.AddRawBytes(0x82, 0x1B);
            command.AddParameter((int)pattern);
            return _brick.SendCommandAsyncInternal(command);
        }

        public Task PlayToneAsync(int volume, ushort frequency, ushort duration)
        {
            var command = new Command(CommandType.DirectNoReply);
            command.AddRawBytes(0x94, 0x01);
            // A volume outside 0..100 is sent as given here, unlike the library's command, which
            // throws ArgumentException for it.
            command.AddParameter(volume);
            command.AddParameter(frequency);
            command.AddParameter(duration);
            return _brick.SendCommandAsyncInternal(command);
        }

        public Task PlaySoundAsync(int volume, string fileName)
        {
            var command = new Command(CommandType.DirectNoReply);
            command.AddRawBytes(0x94, 0x02);
            command.AddParameter(volume);
            command.AddParameter(fileName);
            return _brick.SendCommandAsyncInternal(command);
        }

        /// <summary>
        /// Reads the port in the given mode as a percentage.
        /// </summary>
        public async Task<int> ReadyPercentAsync(InputPort port, int mode)
        {
            var command = new Command(CommandType.DirectReply, 1);
            command.AddRawBytes(0x99, 0x1B);
            command.AddParameter(Layer);
            command.AddParameter((int)port);
            command.AddParameter(0);
            command.AddParameter(mode);
            command.AddParameter(1);
            command.AddGlobalIndex(0);
            await _brick.SendCommandAsyncInternal(command);
            return command.Response.Data[0];
        }

        public async Task<string> GetFirmwareVersionAsync()
        {
            var command = new Command(CommandType.DirectReply, FirmwareVersionLength);
            command.AddRawBytes(0x81, 0x0A);
            command.AddParameter(FirmwareVersionLength);
            command.AddGlobalIndex(0);
            await _brick.SendCommandAsyncInternal(command);
            var data = command.Response.Data;
            var end = Array.IndexOf(data, (byte)0);
            return Encoding.ASCII.GetString(data, 0, end < 0 ? data.Length : end);
        }

        /// <summary>
        /// An output opcode with its layer and ports, then the given parameters.
        /// </summary>
        private Task SendMotorCommand(byte opcode, OutputPort ports, params int[] parameters)
        {
            var command = new Command(CommandType.DirectNoReply);
            command.AddRawBytes(opcode);
            command.AddParameter(Layer);
            command.AddParameter((int)ports);
            foreach (var parameter in parameters)
                command.AddParameter(parameter);
            return _brick.SendCommandAsyncInternal(command);
        }
    }
}
