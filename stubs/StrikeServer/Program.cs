/*
 * Stand-in for the vendor's servers, which can't be had: one OWIN self-hosted program serving the
 * HTTP service under /fjapps/strike/ (Api) and the TellaLorHub price hub at /signalr (PriceFeed),
 * with all state in memory.
 * Usage: StrikeServer.exe [url] [username] [password], by default http://localhost:8080/ demo demo.
 */
using System;
using System.Threading;
using Microsoft.Owin.Hosting;
using Owin;

namespace StrikeServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://localhost:8080/";
            Api.Username = args.Length > 1 ? args[1] : "demo";
            Api.Password = args.Length > 2 ? args[2] : "demo";
            using (WebApp.Start(url, app =>
            {
                app.Map("/fjapps/strike", api => api.Run(Api.Handle));
                app.MapSignalR();
            }))
            {
                PriceFeed.Start();
                Console.WriteLine("StrikeServer listening on " + url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
