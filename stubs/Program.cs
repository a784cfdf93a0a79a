// Starts one stand-in on 127.0.0.1 until Enter or the end of input:
//   gpe PORT [CARD_LIMIT]   the GPE card terminal
//   b PORT [CARD_LIMIT]     the MONET "B" card terminal
//   callback PORT           the callback service
using System;
using System.Globalization;
using System.Threading;

namespace MisaLio.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: gpe|b PORT [CARD_LIMIT] | callback PORT");
                return 2;
            }
            int port = int.Parse(args[1]);
            if (args[0] == "callback")
            {
                using (var callback = new CallbackServiceStub(port))
                {
                    callback.Start();
                    Console.WriteLine("callback service stand-in listening on http://127.0.0.1:{0}/callback", port);
                    WaitForEnd();
                }
                return 0;
            }
            decimal? cardLimit = args.Length > 2 ? decimal.Parse(args[2], CultureInfo.InvariantCulture) : (decimal?)null;

            TerminalStub stub;
            switch (args[0])
            {
                case "gpe": stub = new GpeTerminalStub(port, cardLimit); break;
                case "b": stub = new BTerminalStub(port, cardLimit); break;
                default:
                    Console.Error.WriteLine("unknown stand-in " + args[0]);
                    return 2;
            }

            using (stub)
            {
                stub.Start();
                Console.WriteLine("{0} terminal stand-in listening on 127.0.0.1:{1}", args[0], stub.Port);
                WaitForEnd();
            }
            return 0;
        }

        /// <summary>
        /// Runs until Enter; with no console input (started in the background) until killed.
        /// </summary>
        private static void WaitForEnd()
        {
            if (Console.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
