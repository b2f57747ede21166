// Runs the stand-ins by hand, and the start example:
//   Services.exe loyalty PORT [seed.json]   the loyalty service on http://localhost:PORT/api/
//   Services.exe display PORT               the customer display on http://localhost:PORT/api/UserPoint/
//   Services.exe start                      the host's part: fill PluginContext with the in-memory
//                                           host and create the plug-in, then dispose it
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Stub;

namespace Services
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "loyalty":
                    var seed = JsonConvert.DeserializeObject<Seed>(File.ReadAllText(args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loyalty-seed.json")));
                    return Serve(new LoyaltyService(int.Parse(args[1]), seed), "loyalty service");
                case "display":
                    return Serve(new DisplayService(int.Parse(args[1])), "customer display");
                case "start":
                    return Start();
                default:
                    Console.WriteLine("usage: Services.exe loyalty PORT [seed.json] | display PORT | start");
                    return 2;
            }
        }

        private static int Serve(JsonServer server, string name)
        {
            Console.WriteLine($"{name} on localhost:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static int Start()
        {
            var host = new Host(Path.Combine(Path.GetTempPath(), "ralvorio-start")).Install();
            host.PaymentTypes.Add(new PaymentType { Name = "DrabeTor Payment", Key = "DrabeTorPayment" });
            host.PaymentTypes.Add(new PaymentType { Name = "DrabeTor Discount", Key = "DrabeTorDiscount" });
            IDisposable plugin = null;
            try
            {
                plugin = new Resto.Front.Api.RalvoRio.RalvoRio();
                Console.WriteLine("Plug-in created" + (PluginContext.ShutdownReason == null ? "" : ", then shut down: " + PluginContext.ShutdownReason));
            }
            catch (Exception e)
            {
                Console.WriteLine("Plug-in stopped in its constructor: " + e.GetType().Name + ": " + e.Message);
            }
            try
            {
                plugin?.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine("Dispose failed: " + e.Message);
            }
            foreach (var line in host.LogLines)
            {
                Console.WriteLine(line);
            }
            return 0;
        }
    }
}
