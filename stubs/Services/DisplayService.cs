// Stand-in for the customer display: it answers POST /api/UserPoint/show and /hide and keeps
// what it was last told to show (null after hide). No screen is drawn.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class DisplayService : JsonServer
    {
        public DisplayService(int port) : base(port, "/api/UserPoint/") { }

        /// <summary>The parameters of the last show, or null when hidden.</summary>
        public JObject Shown { get; private set; }
        public List<string> Calls { get; } = new List<string>();

        protected override (int status, object body) Handle(string path, JObject request)
        {
            if (path != "show" && path != "hide") return (404, new { error = "unknown " + path });
            Calls.Add(path);
            Shown = path == "show" ? (JObject)request["parameters"] : null;
            System.Console.WriteLine($"display {path}: {Shown}");
            return (200, new { });
        }
    }
}
