// Starts the controller stand-in: ControllerSimulator <port> <folder for its files> [J1939 address].
using System;
using System.IO;

namespace ControllerSimulator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: ControllerSimulator <port> <folder> [J1939 address]");
                return 2;
            }

            Directory.CreateDirectory(args[1]);
            var simulator = new ControllerSimulator(args[1], args.Length > 2 ? byte.Parse(args[2]) : (byte?)null);
            simulator.Start(port);
            Console.WriteLine("Controller stand-in on 127.0.0.1:{0}, files in {1}. Press Enter to stop.", simulator.Port, args[1]);
            Console.ReadLine();
            simulator.Stop();
            return 0;
        }
    }
}
