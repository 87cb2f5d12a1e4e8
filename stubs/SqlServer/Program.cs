// Stands in for Microsoft SQL Server: listens on 127.0.0.1 and speaks TDS over SQLite files.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace QuasaRo.Stubs.SqlServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <database-file-or-folder>");
                return 2;
            }
            var port = int.Parse(args[0]);
            var store = new DatabaseStore(args[1]);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("LISTENING " + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();
            var spid = 50;
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                var session = new TdsSession(client, store, (short)Interlocked.Increment(ref spid));
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }
}
