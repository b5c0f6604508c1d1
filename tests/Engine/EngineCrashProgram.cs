using PRISAREN.Common;
using PRISAREN.Common.Communication;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Configuration;
using System.Threading;

namespace ERP.Tests.Engine
{
    /// <summary>
    /// The test assembly's entry point. `dotnet ERP.Tests.dll crash` writes to a store in the
    /// working folder and ends without Db.Stop, as a process that died would.
    /// </summary>
    public static class EngineCrashProgram
    {
        public const string Command = "crash";
        public const string DatabaseName = "crashdb";

        public static void Main(string[] args)
        {
            if (args.Length == 0 || args[0] != Command)
                return;
            // The configuration and the storage files reach the disk with the data files, so the
            // store is stopped once after its first write.
            Db db = new Db();
            db.Start(DatabaseName);
            EngineTests.Configure(db, "Customer", new string[0], new FkDefinition[0], EngineTests.Index("IX_Name", "Name", false));
            db.Insert(new InsertRequest() { CollectionName = "Customer", Data = new[] { "{\"Name\":\"Ali\"}" } });
            db.Stop();
            db = ConnectionManager.GetInstance().GetDbInstance(DatabaseName);
            db.Insert(new InsertRequest() { CollectionName = "Customer", Data = new[] { "{\"Name\":\"Veli\"}" } });
            db.Update(new UpdateRequest() { CollectionName = "Customer", GetById = true, Id = 1, UpdatePart = "{\"Name\":\"Ayse\"}" });
            // The update log is flushed every 50 ms; the data files only every 30 s or on Stop.
            Thread.Sleep(1000);
        }
    }
}
