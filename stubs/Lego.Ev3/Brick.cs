// Stand-in for the brick library's Brick: sends one request at a time over its link, in the order
// of the calls, and takes each reply before the next request goes out.
using System.Threading.Tasks;

namespace Lego.Ev3.Core
{
    /// <summary>
    /// A link to the brick: it carries whole packets both ways.
    /// </summary>
    public interface ICommunication
    {
        /// <summary>
        /// Opens the link; throws IOException when no brick answers.
        /// </summary>
        void Connect();

        void Disconnect();

        void Write(byte[] packet);

        /// <summary>
        /// Reads one whole reply packet, its length field included.
        /// </summary>
        byte[] Read();
    }

    public class Brick
    {
        private readonly ICommunication _comm;
        private readonly object _queueLock = new object();
        private Task _queue = Task.CompletedTask;
        private ushort _counter = 0;

        public Brick(ICommunication comm)
        {
            _comm = comm;
            this.DirectCommand = new DirectCommand(this);
            this.SystemCommand = new SystemCommand(this);
        }

        public DirectCommand DirectCommand { get; }

        public SystemCommand SystemCommand { get; }

        /// <summary>
        /// Opens the link before it returns; a link that cannot connect faults the task it returns,
        /// as an async method does.
        /// </summary>
        public Task ConnectAsync()
        {
            try
            {
                _comm.Connect();
            }
            catch (System.Exception e)
            {
                return Task.FromException(e);
            }

            return Task.CompletedTask;
        }

        public void Disconnect()
        {
            _comm.Disconnect();
        }

        public Task SendCommandAsyncInternal(Command command)
        {
            return this.Enqueue(() => this.Send(command));
        }

        /// <summary>
        /// Queues an operation behind every one called before it. It keeps the link until it ends,
        /// so an operation of several requests is not split by others.
        /// </summary>
        internal Task Enqueue(System.Action operation)
        {
            lock (_queueLock)
            {
                _queue = _queue.ContinueWith(previous => operation(), TaskScheduler.Default);
                return _queue;
            }
        }

        /// <summary>
        /// Sends one request and takes its reply where it asks for one. Runs inside a queued
        /// operation only.
        /// </summary>
        internal void Send(Command command)
        {
            _comm.Write(command.ToBytes(++_counter));
            if (command.ExpectsReply)
                command.Response = new Response(_comm.Read());
        }
    }
}
