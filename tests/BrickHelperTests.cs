using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Lego.Ev3.Core;
using Lego.Ev3.Desktop;
using StandInBrick;
using Xunit;

namespace BrickPeek.Tests
{
    /// <summary>
    /// BrickHelper against the stand-in brick, joined as the explorer's connect dialog joins it.
    /// </summary>
    public class BrickHelperTests : IClassFixture<StandInBrickFixture>
    {
        /// <summary>
        /// Brick-side path of the prjs folder under the served root, since the served folder stands
        /// for /home/root/lms2012; CreateBrickFolder makes folders in the same place on disk.
        /// </summary>
        private const string PrjsDirPath = "/home/root/lms2012/prjs";

        /// <summary>
        /// One server and temp folder is shared by every test in the class; the fixture deletes the
        /// folder when it is disposed.
        /// </summary>
        private readonly StandInBrickFixture _fixture;

        public BrickHelperTests(StandInBrickFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task ListsAFoldersFoldersAndFiles()
        {
            var folder = this.CreateBrickFolder("list");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");

            // Folders come back as names ending in a slash; a file line holds a 32-digit
            // upper-case hash, the size as eight hex digits and the name. Here the size is one
            // byte, so 00000001.
            var list = await Connect().ListFiles(PrjsDirPath + "/list", 10);

            Assert.Equal(new[] { "./", "../", "sub/", "0CC175B9C0F1B6A831C399E269772661 00000001 a.txt" }, list);
        }

        [Fact]
        public async Task ListingAMissingPathReturnsNullAfterTheRetries()
        {
            var link = new RecordingLink();
            var helper = Connect(link);

            // Three attempts at a missing path send three requests and give null.
            Assert.Null(await helper.ListFiles(PrjsDirPath + "/missing", 3));
            Assert.Equal(3, link.Sent.Count);

            // A count of 0 still sends one request, so the total goes from 3 to 4.
            Assert.Null(await helper.ListFiles(PrjsDirPath + "/missing", 0));
            Assert.Equal(4, link.Sent.Count);
        }

        [Fact]
        public async Task ReadsAFileByItsRelativePath()
        {
            var folder = this.CreateBrickFolder("read");
            var content = new byte[] { 1, 2, 3, 0, 255 };
            File.WriteAllBytes(Path.Combine(folder, "a.rsf"), content);
            var helper = Connect();

            // The relative path reaches the file the test wrote under the served root; the bytes,
            // including 0 and 255, must come back unchanged.
            Assert.Equal(content, await helper.GetBrickFileContent("../prjs/read/a.rsf", null, 10));
            // A missing file gives null after a single attempt.
            Assert.Null(await helper.GetBrickFileContent("../prjs/read/missing.rsf", null, 1));
        }

        [Fact]
        public async Task CreatesAFolderThatTheNextListingShows()
        {
            this.CreateBrickFolder("create");
            var helper = Connect();

            helper.CreateDirectory(PrjsDirPath + "/create/new");

            Assert.Equal(new[] { "./", "../", "new/" }, await ListAsTheExplorerDoes(helper, PrjsDirPath + "/create"));
        }

        [Fact]
        public async Task DeletesAFileThatTheNextListingLacks()
        {
            var folder = this.CreateBrickFolder("delete");
            File.WriteAllText(Path.Combine(folder, "old.txt"), "old");
            var helper = Connect();

            helper.DeleteItem(PrjsDirPath + "/delete/old.txt");

            Assert.Equal(new[] { "./", "../" }, await ListAsTheExplorerDoes(helper, PrjsDirPath + "/delete"));
        }

        [Fact]
        public async Task UploadsALocalFileWhole()
        {
            this.CreateBrickFolder("upload");
            var content = new byte[2500];
            // Seed 1 makes the 2500 bytes the same on every run; the file sits in the served root,
            // outside prjs, as the local source.
            new Random(1).NextBytes(content);
            var localPath = Path.Combine(_fixture.Server.RootFolder, "local.bin");
            File.WriteAllBytes(localPath, content);
            var helper = Connect();

            helper.UploadFile(localPath, "../prjs/upload/file.bin");

            var list = await ListAsTheExplorerDoes(helper, PrjsDirPath + "/upload");
            // The upload is listed last, after ./ and ../. 2500 is 0x9C4, hence the size field
            // 000009C4, and the hash is the upper-case hex MD5 of the content.
            Assert.Equal(Convert.ToHexString(MD5.HashData(content)) + " 000009C4 file.bin", list.Last());
        }

        [Fact]
        public async Task ForwardDurationRunsBothLargeMotors()
        {
            var link = new RecordingLink();
            var helper = Connect(link);

            helper.ForwardDuration(50, 1000);

            // One packet per large motor; the speed 50 shows as 32, and the duration 1000 as
            // E8-03, low byte first.
            Assert.Equal(
                new[] { "80-00-00-AD-00-04-81-32-00-82-E8-03-00-00", "80-00-00-AD-00-02-81-32-00-82-E8-03-00-00" },
                await SentCommands(helper, link));
        }

        /// <summary>
        /// C is the left wheel and B the right: the left wheel goes forward to spin right.
        /// </summary>
        [Fact]
        public async Task RotatesRightAndLeftInPlace()
        {
            var link = new RecordingLink();
            var helper = Connect(link);

            helper.RotateRightAngle(50, 360);
            helper.RotateLeftAngle(50, 360);

            // Within each rotation the two packets differ in the port byte and the speed byte. CE
            // is -50 as a signed byte (256 - 50 = 206 = 0xCE), so that wheel turns the other way;
            // 360 shows as 68-01.
            Assert.Equal(
                new[]
                {
                    "80-00-00-AC-00-04-81-32-00-82-68-01-00-00", "80-00-00-AC-00-02-81-CE-00-82-68-01-00-00",
                    "80-00-00-AC-00-04-81-CE-00-82-68-01-00-00", "80-00-00-AC-00-02-81-32-00-82-68-01-00-00",
                },
                await SentCommands(helper, link));
        }

        [Fact]
        public async Task SetsTheLedByItsColourNameOnly()
        {
            var link = new RecordingLink();
            var helper = Connect(link);

            helper.SetBrickColor("Purple");
            helper.SetBrickColor("OrangePulse");

            // Two calls but one expected packet, so the second name must send nothing.
            Assert.Equal(new[] { "80-00-00-82-1B-09" }, await SentCommands(helper, link));
        }

        [Fact]
        public async Task PlaysAToneAndASoundFile()
        {
            var link = new RecordingLink();
            var helper = Connect(link);

            helper.PlayTone(50, 1000, 500);
            helper.PlaySound(100, "../prjs/a");

            Assert.Equal(
                new[] { "80-00-00-94-01-81-32-82-E8-03-82-F4-01", "80-00-00-94-02-81-64-84-2E-2E-2F-70-72-6A-73-2F-61-00" },
                await SentCommands(helper, link));
        }

        [Fact]
        public async Task ReadsTheFirmwareVersion()
        {
            Assert.Equal(BrickServer.FirmwareVersion, await Connect().GetFirmwareVersion());
        }

        [Fact]
        public async Task ReadsAPortsReadyPercent()
        {
            // 42 is the percent the fixture sets for port Two.
            Assert.Equal(42, await Connect().GetReadyValue(InputPort.Two));
        }

        private static BrickHelper Connect(ICommunication link = null)
        {
            // A given RecordingLink replaces the plain Wi-Fi link, so the test can read back the
            // packets sent.
            var brick = new Brick(link ?? new NetworkCommunication(IPAddress.Loopback.ToString()));
            // Blocks until connected, so the returned helper can be used at once.
            brick.ConnectAsync().Wait();
            return new BrickHelper(brick);
        }

        /// <summary>
        /// From another thread, as the explorer lists a folder right after a change.
        /// </summary>
        private static Task<string[]> ListAsTheExplorerDoes(BrickHelper helper, string path)
        {
            return Task.Factory.StartNew(() => helper.ListFiles(path, 10).Result);
        }

        /// <summary>
        /// The requests sent so far, from their type on, once the brick has taken them all: the
        /// firmware request that waits for them is left out.
        /// </summary>
        private static async Task<string[]> SentCommands(BrickHelper helper, RecordingLink link)
        {
            await helper.GetFirmwareVersion();
            // ToString from offset 4 drops each packet's first four bytes; Take(Count - 1) drops
            // the firmware request, which was sent last.
            return link.Sent.Take(link.Sent.Count - 1).Select(packet => BitConverter.ToString(packet, 4)).ToArray();
        }

        private string CreateBrickFolder(string name)
        {
            // Returns the full path, so tests can write files into the folder directly.
            return Directory.CreateDirectory(Path.Combine(_fixture.Server.RootFolder, "prjs", name)).FullName;
        }
    }
}
