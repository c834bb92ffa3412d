// Stand-in for Microsoft SQL Server: it does only what the connection engine sends it (see StandInServer).
using System;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Starts the stand-in: dotnet run --project stubs/SqlServer -- PORT LOGIN PASSWORD
    /// </summary>
    public static class Program
    {
        public static int Main(string[] aArgs)
        {
            if (aArgs.Length != 3)
            {
                Console.Error.WriteLine("usage: SqlServer PORT LOGIN PASSWORD");
                return 2;
            }
            StandInServer server = new StandInServer(aArgs[1], aArgs[2]);
            server.Start(int.Parse(aArgs[0]));
            Console.WriteLine("Stand-in for SQL Server listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
