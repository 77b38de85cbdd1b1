/*
 * Stand-in for the vendor's TellaLorHub price hub, which can't be had. Each second every
 * instrument's price takes a random walk of ten steps that tend to keep their direction; the bar
 * goes to the clients tracking that code as a JSON string. g and r give the run of rising or
 * falling bars, gh and rh the run of rising or falling steps (the finer hypermode measure), each
 * capped at 15.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StrikeServer
{
    public class TellaLorHub : Hub
    {
        public void TrackInstrument(string instrument)
        {
            Groups.Add(Context.ConnectionId, (string)JObject.Parse(instrument)["Code"]);
        }

        public void PingSent(string s)
        {
            Clients.Caller.pongSent(s);
        }
    }

    public static class PriceFeed
    {
        private const int MaxRun = 15;
        private const int KeptBars = 100;

        private class Walk
        {
            public double Price;
            public int Step = 1;
            public int BarRun;
            public int StepRun;
            public List<JObject> Bars = new List<JObject>();
        }

        private static readonly Random Random = new Random();
        private static readonly Dictionary<string, Walk> Walks = Api.Instruments.ToDictionary(x => x.Code, x => new Walk { Price = 100 * x.ID });
        private static Timer timer;

        public static void Start()
        {
            Tick(null);
            timer = new Timer(Tick, null, 1000, 1000);
        }

        /// <summary>
        /// The newest bars of a code, oldest first; none for an unknown code.
        /// </summary>
        public static List<JObject> Bars(string code)
        {
            lock (Walks)
            {
                return Walks.TryGetValue(code ?? "", out var walk) ? walk.Bars.ToList() : new List<JObject>();
            }
        }

        private static void Tick(object state)
        {
            var hub = GlobalHost.ConnectionManager.GetHubContext<TellaLorHub>();
            lock (Walks)
            {
                foreach (var item in Walks)
                {
                    var bar = NextBar(item.Key, item.Value);
                    hub.Clients.Group(item.Key).sendPriceUpdates(bar.ToString(Formatting.None));
                }
            }
        }

        private static JObject NextBar(string code, Walk walk)
        {
            double open = walk.Price, high = open, low = open;
            for (int i = 0; i < 10; i++)
            {
                if (Random.NextDouble() > 0.65) walk.Step = -walk.Step;
                walk.Price = Math.Round(walk.Price * (1 + walk.Step * 0.0005), 2);
                walk.StepRun = Math.Sign(walk.StepRun) == walk.Step ? walk.StepRun + walk.Step : walk.Step;
                high = Math.Max(high, walk.Price);
                low = Math.Min(low, walk.Price);
            }
            int direction = Math.Sign(walk.Price - open);
            walk.BarRun = direction != 0 && Math.Sign(walk.BarRun) == direction ? walk.BarRun + direction : direction;
            var bar = new JObject
            {
                ["o"] = open, ["h"] = high, ["l"] = low, ["c"] = walk.Price,
                ["t"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"), ["i"] = code,
                ["g"] = Math.Min(MaxRun, Math.Max(0, walk.BarRun)), ["r"] = Math.Min(MaxRun, Math.Max(0, -walk.BarRun)),
                ["gh"] = Math.Min(MaxRun, Math.Max(0, walk.StepRun)), ["rh"] = Math.Min(MaxRun, Math.Max(0, -walk.StepRun)),
                ["v"] = Random.Next(1, 1000)
            };
            walk.Bars.Add(bar);
            if (walk.Bars.Count > KeptBars) walk.Bars.RemoveAt(0);
            return bar;
        }
    }
}
