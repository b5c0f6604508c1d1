// Stand-in for the database server program that DeploymentService downloads and installs as the
// Windows service "PRISARENService" (not in the first commit): a console host of the 005 engine
// over 005's own TCP classes. It serves every database a client connects to, each in the folder
// of its name under the working directory.
// Arguments: [port, 4040 by default, as DatabaseConfigurationService.ServerPort] [address to
// listen on, all by default]. It runs until Ctrl+C or the end of the process, then stops the
// databases.
using PRISAREN.Common.Communication;
using System;
using System.Threading;

namespace DatabaseService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            ComServer server = new ComServer()
            {
                Port = args.Length > 0 ? int.Parse(args[0]) : 4040,
                IP = args.Length > 1 ? args[1] : "0.0.0.0"
            };
            server.Setup();
            Console.WriteLine("Veritabanı sunucusu {0}:{1} adresinde çalışıyor.", server.IP, server.Port);
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => ConnectionManager.GetInstance().Close();
            stop.WaitOne();
        }
    }
}
