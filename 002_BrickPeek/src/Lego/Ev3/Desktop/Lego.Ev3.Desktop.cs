/*
 * Wraps a connected Lego EV3 Brick with simple drive, motor, LED, sound and file calls. Motor
 * calls go through the brick's DirectCommand. File listing and download build raw system commands
 * and parse the reply bytes. Most motor and LED methods are async void or drop the returned task,
 * so a caller cannot await them and they return as soon as the command is sent. Paired-motor moves
 * therefore issue both commands back to back instead of one after the other finishes.
 */
using Lego.Ev3.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lego.Ev3.Desktop
{
    public class BrickHelper
    {
        /// <summary>
        /// Brake flag used by the short overloads and by the stop calls that take no brake
        /// argument; nothing in the class assigns it again, so it stays false.
        /// </summary>
        bool _breakAtEnd = false;

        public Brick _brick;

        /// <summary>
        /// Port mapping used throughout: medium motor 1 on A, large motor 1 (the "Right" methods)
        /// on B, large motor 2 (the "Left" methods) on C, and medium motor 2 on D.
        /// </summary>
        OutputPort _mediumMotor1Port = OutputPort.A;
        OutputPort _largeMotor1Port = OutputPort.B;

        OutputPort _largeMotor2Port = OutputPort.C;
        OutputPort _mediumMotor2Port = OutputPort.D;

        #region Constructors

        /// <summary>
        /// Creates a new helper for the given brick
        /// </summary>
        public BrickHelper(Brick brick)
        {
            _brick = brick;
        }
      
        /// <summary>
        /// Steps both large motors by deltaangle at the same power. The Right command is sent
        /// first, but neither step is awaited, so both run at about the same time.
        /// </summary>
        public void ForwardAngle(int power, UInt32 deltaangle)
        {
            TurnRightAngle(power, deltaangle);
            TurnLeftAngle(power, deltaangle);
        }

        public void ForwardDuration(int power, UInt32 duration)
        {
            TurnLeftDuration(power, duration);
            TurnRightDuration(power, duration);
        }


        /// <summary>
        /// Same as the short overload, but passes the ramp times and brake flag through to both
        /// large motors instead of using zero ramps and the class brake flag.
        /// </summary>
        public void ForwardDuration(int power, UInt32 duration, UInt32 msRampUp, UInt32 msRampDown, bool breakAtEnd)
        {
            TurnLeftDuration(power, duration, msRampUp, msRampDown, breakAtEnd);
            TurnRightDuration(power, duration, msRampUp, msRampDown, breakAtEnd);
        }

        /// <summary>
        /// Negates power so both large motors step the same angle in reverse; for example, power 50
        /// is sent as -50.
        /// </summary>
        public void BackwardAngle(int power, UInt32 deltaangle)
        {
            TurnLeftAngle(-power, deltaangle);
            TurnRightAngle(-power, deltaangle);
        }

        public void BackwardDuration(int power, UInt32 duration)
        {
            TurnLeftDuration(-power, duration);
            TurnRightDuration(-power, duration);
        }


        /// <summary>
        /// Steps medium motor 1 by deltaAngle with no ramp up or ramp down; Left sends -power and
        /// Right sends +power.
        /// </summary>
        public async void TurnMediumMotor1Left(int power, UInt32 deltaAngle)
        {
            await _brick.DirectCommand.StepMotorAtPowerAsync(_mediumMotor1Port, -power, 0, deltaAngle, 0, _breakAtEnd);
        }

        public async void TurnMediumMotor1Right(int power, UInt32 deltaAngle)
        {
            await _brick.DirectCommand.StepMotorAtPowerAsync(_mediumMotor1Port, power, 0, deltaAngle, 0, _breakAtEnd);
        }

        public async void TurnMediumMotor2Left(int power, UInt32 deltaAngle)
        {
            await _brick.DirectCommand.StepMotorAtPowerAsync(_mediumMotor2Port, -power, 0, deltaAngle, 0, _breakAtEnd);
        }

        public async void TurnMediumMotor2Right(int power, UInt32 deltaAngle)
        {
            await _brick.DirectCommand.StepMotorAtPowerAsync(_mediumMotor2Port, power, 0, deltaAngle, 0, _breakAtEnd);
        }

        #endregion

        #region Turn for time

        /// <summary>
        /// Runs large motor 2 for the given milliseconds with zero ramp times. The time argument
        /// sits between the two ramp values in the library call.
        /// </summary>
        public async void TurnLeftDuration(int power, UInt32 milliseconds)
        {
            await _brick.DirectCommand.TurnMotorAtPowerForTimeAsync(_largeMotor2Port, power, 0, milliseconds, 0, _breakAtEnd);
        }

        public async void TurnLeftDuration(int power, UInt32 milliseconds, UInt32 msRampUp, UInt32 msRampDown, bool breakAtEnd)
        {
            await _brick.DirectCommand.TurnMotorAtPowerForTimeAsync(_largeMotor2Port, power, msRampUp, milliseconds, msRampDown, breakAtEnd);
        }

        public async void TurnRightDuration(int power, UInt32 milliseconds)
        {
            await _brick.DirectCommand.TurnMotorAtPowerForTimeAsync(_largeMotor1Port, power, 0, milliseconds, 0, _breakAtEnd);
        }

        public async void TurnRightDuration(int power, UInt32 milliseconds, UInt32 msRampUp, UInt32 msRampDown, bool breakAtEnd)
        {
            await _brick.DirectCommand.TurnMotorAtPowerForTimeAsync(_largeMotor1Port, power, msRampUp, milliseconds, msRampDown, breakAtEnd);
        }

        #endregion

        #region Turn for Angle

        public async void TurnLeftAngle(int power, UInt32 deltaAngle)
        {
            await _brick.DirectCommand.StepMotorAtPowerAsync(_largeMotor2Port, power, 0, deltaAngle, 0, _breakAtEnd);
        }

        public async void TurnRightAngle(int power, UInt32 deltaAngle)
        {
            await _brick.DirectCommand.StepMotorAtPowerAsync(_largeMotor1Port, power, 0, deltaAngle, 0, _breakAtEnd);
        }

        #endregion

        #region Rotate
        /// <summary>
        /// Spins in place by stepping the two large motors in opposite directions. Power 40 sends
        /// +40 to motor 2 and -40 to motor 1; RotateLeftAngle swaps the signs.
        /// </summary>
        public void RotateRightAngle(int power, UInt32 deltaAngle)
        {
            TurnLeftAngle(power, deltaAngle);
            TurnRightAngle(-power, deltaAngle);
        }

        public void RotateLeftAngle(int power, UInt32 deltaAngle)
        {
            TurnLeftAngle(-power, deltaAngle);
            TurnRightAngle(power, deltaAngle);
        }
        #endregion

        /// <summary>
        /// Matches the name exactly and is case-sensitive. Any string not listed, such as "green",
        /// falls to the default branch and leaves the LED unchanged.
        /// </summary>
        public void SetBrickColor(string color)
        {
            switch (color)
            {
                case "Black":
                    SetLed(LedPattern.Black);
                    break;
                case "Green":
                    SetLed(LedPattern.Green);
                    break;
                case "GreenFlash":
                    SetLed(LedPattern.GreenFlash);
                    break;
                case "GreenPulse":
                    SetLed(LedPattern.GreenPulse);
                    break;
                case "Orange":
                    SetLed(LedPattern.Orange);
                    break;
                case "OrangeFlash":
                    SetLed(LedPattern.OrangeFlash);
                    break;
                case "OrangePulse":
                    SetLed(LedPattern.OrangePulse);
                    break;
                case "Red":
                    SetLed(LedPattern.Red);
                    break;
                case "RedFlash":
                    SetLed(LedPattern.RedFlash);
                    break;
                case "RedPulse":
                    SetLed(LedPattern.RedPulse);
                    break;
                default:
                    break;
            }
        }

        public async void ClearAll()
        {
            await _brick.DirectCommand.ClearAllDevicesAsync();
        }

        public async void StopAllMotors()
        {
            // The output ports are combined as flags, so one stop command covers all four motors.
            await _brick.DirectCommand.StopMotorAsync((OutputPort.A | OutputPort.B | OutputPort.C | OutputPort.D), _breakAtEnd);
        }

        public async void StopMotor(OutputPort port)
        {
            await _brick.DirectCommand.StopMotorAsync(port, _breakAtEnd);
        }

        public async void StartMotor(OutputPort port)
        {
            await _brick.DirectCommand.StartMotorAsync(port);
        }

        /// <summary>
        /// The one-second Thread.Sleep runs after the polarity command completes and blocks the
        /// calling thread. This delays the next step in whatever code continues after the first
        /// await.
        /// </summary>
        public async void SetLargeMotorPolarity(Polarity polarity)
        {
            await _brick.DirectCommand.SetMotorPolarityAsync((_largeMotor1Port | _largeMotor2Port), polarity);
            System.Threading.Thread.Sleep(1000);
        }

        public async void SetMediumMotorPolarity(OutputPort port, Polarity polarity)
        {
            await _brick.DirectCommand.SetMotorPolarityAsync(port, polarity);
            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// None of these commands is awaited. The blocking 500 ms sleeps are the only spacing
        /// between stop, polarity, start and power, so the order holds only if each command is sent
        /// within that gap.
        /// </summary>
        public void LargeMotorsForward(int motorPower)
        {
            // Stops both large motors with the brake set to true before reversing polarity, unlike
            // the other stop calls, which use the class flag.
            _brick.DirectCommand.StopMotorAsync(_largeMotor1Port | _largeMotor2Port, true);
            System.Threading.Thread.Sleep(500);
            _brick.DirectCommand.SetMotorPolarityAsync((_largeMotor1Port | _largeMotor2Port), Polarity.Forward);
            System.Threading.Thread.Sleep(500);
            _brick.DirectCommand.StartMotorAsync(_largeMotor1Port | _largeMotor2Port);
            System.Threading.Thread.Sleep(500);
            _brick.DirectCommand.TurnMotorAtPowerAsync(_largeMotor1Port | _largeMotor2Port, motorPower);
        }

        public void SetLargeMotorPower(int power)
        {
            _brick.DirectCommand.TurnMotorAtPowerAsync(_largeMotor1Port | _largeMotor2Port, power);
        }
        /// <summary>
        /// Unlike LargeMotorsForward, this does not stop the motors first. It waits 1000 ms after
        /// setting polarity and 200 ms after start.
        /// </summary>
        public void LargeMotorsBackward(int motorPower)
        {
            _brick.DirectCommand.SetMotorPolarityAsync((_largeMotor1Port | _largeMotor2Port), Polarity.Backward);
            System.Threading.Thread.Sleep(1000);
            _brick.DirectCommand.StartMotorAsync(_largeMotor1Port | _largeMotor2Port);
            System.Threading.Thread.Sleep(200);
            _brick.DirectCommand.TurnMotorAtPowerAsync(_largeMotor1Port | _largeMotor2Port, motorPower);
        }

        public async void StopLargeMotors(bool breakAtEnd)
        {
            await _brick.DirectCommand.StopMotorAsync(_largeMotor1Port | _largeMotor2Port, breakAtEnd);
        }

        /// <summary>
        /// Same sequence as MediumMotorBackward with forward polarity: set polarity, wait 1000 ms,
        /// start, wait 200 ms, set power. None of the calls is awaited.
        /// </summary>
        public void MediumMotorForward(OutputPort port, int motorPower)
        {
            _brick.DirectCommand.SetMotorPolarityAsync(port, Polarity.Forward);
            System.Threading.Thread.Sleep(1000);

            _brick.DirectCommand.StartMotorAsync(port);
            System.Threading.Thread.Sleep(200);
            _brick.DirectCommand.TurnMotorAtPowerAsync(port, motorPower);
        }
        public void MediumMotorBackward(OutputPort port, int motorPower)
        {
            _brick.DirectCommand.SetMotorPolarityAsync(port, Polarity.Backward);
            System.Threading.Thread.Sleep(1000);

            _brick.DirectCommand.StartMotorAsync(port);
            System.Threading.Thread.Sleep(200);
            _brick.DirectCommand.TurnMotorAtPowerAsync(port, motorPower);
        }

        public async void StopMediumMotor(OutputPort port, bool breakAtEnd)
        {
            await _brick.DirectCommand.StopMotorAsync(port, breakAtEnd);
        }

        /// <summary>
        /// Returns the library task, so this call can be awaited. The second argument to
        /// ReadyPercentAsync is fixed at 0.
        /// </summary>
        public Task<int> GetReadyValue(InputPort port)
        {
            return _brick.DirectCommand.ReadyPercentAsync(port, 0);
        }

        async private void SetLed(LedPattern pattern)
        {
            await _brick.DirectCommand.SetLedPatternAsync(pattern);
        }

        /// <summary>
        /// Plays a tone of the specified volume, frequency and duration.
        /// </summary>
        /// <param name="volume">Volume of the tone, as a percentage. Valid values are 0 (silent) to 100 (loud).</param>
        /// <param name="frequency">Frequency of the tone, in Hertz. Valid values are 250 to 10000 (10kHz). Ignored if duration is zero.</param>
        /// <param name="duration">Sets the Duration of the tone, in milliseconds. Use 0 for an infinite duration tone.</param>
        async public void PlayTone(Int32 volume, UInt16 frequency, UInt16 duration)
        {
            await _brick.DirectCommand.PlayToneAsync(volume, frequency, duration);
        }

        /// <summary>
        /// Plays a sound file of the specified volume, on the brick itself
        /// </summary>
        /// <param name="volume">Volume of the sound, as a percentage</param>
        /// <param name="filename">Filename on the brick</param>
        async public void PlaySound(Int32 volume, string filename)
        {
            await _brick.DirectCommand.PlaySoundAsync(volume, filename);
        }
    
        /// <summary>
        /// Returns the entry names under path, or null when no valid reply arrives within the retry
        /// limit.
        /// </summary>
        async public Task<string[]> ListFiles(string path, int maxRetries)
        {
            Command command = null;
            bool validResult = false;
            bool isComplete = false;
            int attemps = 0;

            // Builds a new command each pass, so a retry never reuses a spent response. Because
            // the loop is a do-while, a maxRetries of 0 or 1 still makes one attempt.
            do
            {
                command = new Command(CommandType.SystemReply);
                command.AddOpcode(SystemOpcode.ListFiles);
                command.AddRawParameter((ushort)0xFFFF);
                command.AddRawParameter(path);

                await _brick.SendCommandAsyncInternal(command);

                // Only a reply of the SystemReply type ends the loop, whatever its status. For
                // example, with maxRetries 3, two bad replies followed by a good one leave attemps
                // at 2 and return a result; three bad replies return null.
                if (command.Response.ReplyType == ReplyType.SystemReply)
                {
                    // The EndOfFile status marks a complete listing. Any other status still parses
                    // the data but logs a warning.
                    isComplete = command.Response.SystemReplyStatus == SystemReplyStatus.EndOfFile;
                    validResult = true;
                }
                else attemps++;

            } while (!validResult && attemps < maxRetries);

            if (validResult)
            { 
                if (attemps > 0) Debug.WriteLine("Some errors occurred. Path : " + path + " read in " + attemps + " attempts.");
                if (!isComplete)
                {
                    Debug.WriteLine("The list is incomplete.");
                }

                var files = new List<string>();
                // Parsing skips the same five-byte prefix that GetBrickFileContent reads as a size
                // and handle.
                var contentStart = 5;
                try { 
                    // skip bytes description
                    var endIndex = Array.IndexOf(command.Response.Data, (byte)0x0A, contentStart);
                    // Splits the rest on newline bytes and decodes each piece as UTF-8. For
                    // example, "a.rbf\nsub/\n" gives "a.rbf" and "sub/". Bytes after the last
                    // newline are dropped.
                    while (endIndex >= 0)
                    {
                        var count = endIndex - contentStart;
                        var b = new byte[count]; 
                        Array.Copy(command.Response.Data, contentStart, b, 0, count);
                        files.Add(Encoding.UTF8.GetString(b));
                        contentStart = endIndex + 1;
                        endIndex = Array.IndexOf(command.Response.Data, (byte)0x0A, contentStart);
                    }
                }
                catch (Exception)
                {
                    // Any failure while scanning, such as data shorter than the five-byte offset,
                    // is rethrown as a plain Exception that carries the reply status.
                    throw new Exception("Invalid response from Brick: " + command.Response.SystemReplyStatus);
                }
                return files.ToArray();
            }
            else return null;
        }

        /// <summary>
        /// Downloads a file with a single BeginGetFile command and returns its bytes, or null when
        /// every attempt fails. The retry loop works the same way as in ListFiles.
        /// </summary>
        async public Task<byte[]> GetBrickFileContent(string path, string md5Sum, int maxRetries)
        {
            Command command = null;
            bool validResult = false;
            int attemps = 0;

            do
            {
                command = new Command(CommandType.SystemReply);
                command.AddOpcode(SystemOpcode.BeginGetFile);
                command.AddRawParameter((ushort)0xFFFF);
                command.AddRawParameter(path);

                await _brick.SendCommandAsyncInternal(command);

                if (command.Response.ReplyType == ReplyType.SystemReply)
                {
                    validResult = true;
                }
                else attemps++;            

            } while (!validResult && attemps < maxRetries);

            if (validResult)
            {
                if (attemps > 0) System.Diagnostics.Debug.WriteLine("Some errors occurred. File : " + path + " read in " + attemps + " attempts.");
                if (validResult)
                {
                    // Reads the reply as a four-byte size at offset 0, a handle byte at offset 4,
                    // and content starting at offset 5.
                    var size = BitConverter.ToInt32(command.Response.Data, 0);
                    var handle = command.Response.Data[4];

                    var data = new byte[size];
                    // Copies exactly size bytes. If the reply holds fewer than 5 + size bytes,
                    // Array.Copy throws, and that is rethrown with the reply status.
                    try { Array.Copy(command.Response.Data, 5, data, 0, size); }
                    catch (Exception)
                    {
                        throw new Exception("Invalid response from Brick: " + command.Response.SystemReplyStatus);
                    }

                    // A non-zero handle is only logged; nothing here closes it before returning
                    // the data.
                    if (handle != 0) Debug.WriteLine("Unclosed handle!!!");
                    return data;
                }
                return null;
            }
            else return null;
        }

        /// <summary>
        /// The returned task is discarded, so the call returns before the brick finishes and any
        /// failure is not seen here. The same holds for DeleteItem and UploadFile.
        /// </summary>
        public void CreateDirectory(string path)
        {
            _brick.SystemCommand.CreateDirectoryAsync(path);
        }

        public void DeleteItem(string fullpath)
        {
            _brick.SystemCommand.DeleteFileAsync(fullpath);
        }

        public void UploadFile(string localPath, string brickPath)
        {
            _brick.SystemCommand.CopyFileAsync(localPath, brickPath);
        }

        /// <summary>
        /// Passes the library task through, so the caller can await the version string.
        /// </summary>
        public Task<string> GetFirmwareVersion()
        {
            return _brick.DirectCommand.GetFirmwareVersionAsync();
        }

        public void Disconnect()
        {
            _brick.Disconnect();
        }

    }
}
