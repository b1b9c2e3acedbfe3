// Stand-in for the farm data platform: starts the loopback PlatformServer and tells how to point the
// program at it.
using System;

namespace FarmPlatform
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var server = new PlatformServer(args.Length > 0 ? int.Parse(args[0]) : 8085))
            {
                server.Start();
                Console.WriteLine("Farm platform stand-in at " + server.BaseUrl + ". In GradeDesign.exe.config <appSettings> set:");
                Console.WriteLine("  <add key=\"JdApiUrl\" value=\"" + server.ApiUrl + "\" />");
                Console.WriteLine("  <add key=\"JdWellKnownUrl\" value=\"" + server.WellKnownUrl + "\" />");
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
