// Stand-in for the EV3 brick: serves a local folder as the brick's /home/root/lms2012 on
// 127.0.0.1 port 5555, until it is stopped.
//   dotnet run --project stubs/StandInBrick -- FOLDER [PORT=PERCENT ...]
// PORT is an input port (One..Four, A..D) whose ready percent the brick reports; others read 0.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Lego.Ev3.Core;

namespace StandInBrick
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: StandInBrick FOLDER [PORT=PERCENT ...]");
                return 2;
            }

            var readyPercents = new Dictionary<InputPort, int>();
            for (int i = 1; i < args.Length; i++)
            {
                var pair = args[i].Split('=');
                readyPercents[Enum.Parse<InputPort>(pair[0], true)] = int.Parse(pair[1]);
            }

            var server = new BrickServer(args[0], readyPercents, Console.Out);
            server.Start(IPAddress.Loopback, 5555);
            Console.WriteLine("Stand-in brick: serving " + server.RootFolder + " on 127.0.0.1:5555");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
