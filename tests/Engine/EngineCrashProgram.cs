using PRISAREN.Common;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Configuration;
using System.Threading;

namespace ERP.Tests.Engine
{
    /// <summary>
    /// The test assembly's entry point. `dotnet ERP.Tests.dll crash` writes to a new store in the
    /// working folder and ends without Db.Stop within its first seconds, as a process that died
    /// would; `crash late` also deletes a row after the first flush of the data files.
    /// </summary>
    public static class EngineCrashProgram
    {
        public const string Command = "crash";
        public const string Late = "late";
        public const string DatabaseName = "crashdb";

        public static void Main(string[] args)
        {
            if (args.Length == 0 || args[0] != Command)
                return;
            Db db = new Db();
            db.Start(DatabaseName);
            EngineTests.Configure(db, "Customer", new string[0], new FkDefinition[0], EngineTests.Index("IX_Name", "Name", true));
            db.Insert(new InsertRequest() { CollectionName = "Customer", Data = new[] { "{\"Name\":\"Ali\"}" } });
            db.Insert(new InsertRequest() { CollectionName = "Customer", Data = new[] { "{\"Name\":\"Veli\"}" } });
            db.Update(new UpdateRequest() { CollectionName = "Customer", GetById = true, Id = 1, UpdatePart = "{\"Name\":\"Ayse\"}" });
            if (args.Length > 1 && args[1] == Late)
            {
                // The data files are first written 30 s after Start; the update log goes on after.
                Thread.Sleep(32000);
                db.Delete(new DeleteRequest() { CollectionName = "Customer", GetById = true, Id = 2 });
            }
            // The update log is flushed every 50 ms; the data files only every 30 s or on Stop.
            Thread.Sleep(1000);
        }
    }
}
