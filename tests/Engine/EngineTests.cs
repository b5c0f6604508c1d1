/*
 * Drives the embedded database engine directly through requests. The tests cover configuring
 * collections, inserting, querying, updating and deleting, indexes, transactions, sequences,
 * persistence across restarts, crash recovery, and backup and restore, plus a few index structures
 * tested on their own. Each test gets a fresh temporary folder, which becomes the current
 * directory, and a store named testdb is started there and stopped on disposal, so relative store
 * paths resolve inside that folder. Small helpers wrap the requests, assert that reads succeed,
 * and reduce results to comma-joined names ordered by id. The crash tests run this assembly again
 * as a child process in the same folder and then open the store it left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PRISAREN.Common;
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation;
using Xunit;

namespace ERP.Tests.Engine
{
    public class EngineTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldDirectory = Environment.CurrentDirectory;
        private readonly Db _db = new Db();

        public EngineTests()
        {
            Directory.CreateDirectory(_folder);
            // The store name is a relative path, so changing the current directory first places
            // testdb, and the files some tests reach by relative path, inside the temp folder.
            Environment.CurrentDirectory = _folder;
            _db.Start("testdb");
        }

        public void Dispose()
        {
            // The store is shut down before the directory is restored and its folder removed.
            _db.Stop();
            Environment.CurrentDirectory = _oldDirectory;
            Directory.Delete(_folder, true);
        }

        internal static void Configure(Db db, string collection, string[] sequential, FkDefinition[] fks, params IndexDefinition[] indexes)
        {
            db.ConfigureCollection(new DataSetConfigurationBase() { CollectionName = collection, SequentialProperties = sequential.ToList(), FkDefinitionList = fks, IndexDefinitions = indexes });
        }

        internal static IndexDefinition Index(string name, string field, bool unique, FieldDataType type = FieldDataType.String)
        {
            // Builds one key field of size 20, a string by default, and callers change the size or
            // add fields on the returned definition.
            return new IndexDefinition() { Name = name, IsUnique = unique, Fields = new List<IndexKeyField>() { new IndexKeyField() { FieldName = field, FieldType = type, Size = 20 } } };
        }

        private InsertResponse Insert(string collection, params string[] json)
        {
            return _db.Insert(new InsertRequest() { CollectionName = collection, Data = json });
        }

        private SelectResponse Select(string condition, string parameters = null, Guid? transactionId = null, long maxDbTime = 0)
        {
            SelectResponse response = _db.Read(new SelectRequest() { CollectionName = "Customer", Condition = condition, ParameterCollection = parameters, TransactionId = transactionId, MaxDbTime = maxDbTime });
            Assert.Equal(ResponseStatus.Success, response.Status);
            return response;
        }

        private List<JObject> Items(string condition, string parameters = null, Guid? transactionId = null)
        {
            // Items are sorted by Id, so comparisons do not depend on the order in which the
            // engine returns them.
            return Select(condition, parameters, transactionId).Items.Select(JObject.Parse).OrderBy(i => (int)i["Id"]).ToList();
        }

        private string Names(string condition, string parameters = null, Guid? transactionId = null)
        {
            // An empty result gives an empty string.
            return string.Join(",", Items(condition, parameters, transactionId).Select(i => (string)i["Name"]));
        }

        private void SeedCustomers()
        {
            // The cities get ids 1 and 2. The three customers get ids 1 to 3, ages 30, 40 and 50,
            // and two of them are in city 1.
            Configure(_db, "City", new string[0], new FkDefinition[0]);
            Insert("City", "{\"Name\":\"Ankara\"}", "{\"Name\":\"Izmir\"}");
            // The foreign key lets queries follow CityId into City, as the condition on
            // CityId.Name below does.
            Configure(_db, "Customer", new string[0], new[] { new FkDefinition() { CollectionName = "City", FkProperty = "CityId", PropertyList = new[] { "City" } } });
            Insert("Customer",
                "{\"Name\":\"Ali\",\"Age\":30,\"CityId\":1,\"Addr\":{\"Street\":\"Gul\"}}",
                "{\"Name\":\"Veli\",\"Age\":40,\"CityId\":2,\"Addr\":{\"Street\":\"Lale\"}}",
                "{\"Name\":\"Ayse\",\"Age\":50,\"CityId\":1,\"Addr\":{\"Street\":\"Gul\"}}");
        }

        [Fact]
        public void ConfiguresACollectionAndInsertsDocumentsWithAndWithoutId()
        {
            Configure(_db, "Customer", new[] { "No" }, new FkDefinition[0], Index("IX_Code", "Code", true));

            // Ids come from the engine in order, and the Id 7 in the data is ignored. No is
            // sequential, so the first row, which has no No, gets 1, and the second row, given 0,
            // gets 2.
            Assert.Equal(new[] { 1, 2 }, Insert("Customer", "{\"Name\":\"Ali\",\"Code\":\"A\"}", "{\"Name\":\"Veli\",\"Code\":\"B\",\"Id\":7,\"No\":0}").InsertedIdentities);
            // An id set on the request itself is used as given.
            InsertResponse withId = _db.Insert(new InsertRequest() { CollectionName = "Customer", Id = 10, Data = new[] { "{\"Name\":\"Ayse\",\"Code\":\"C\",\"No\":5}" } });
            Assert.Equal(new[] { 10 }, withId.InsertedIdentities);

            List<JObject> items = Items("{}");
            Assert.Equal(new[] { 1, 2, 10 }, items.Select(i => (int)i["Id"]));
            // The third row's explicit No of 5 is kept and not replaced by the next sequence
            // value.
            Assert.Equal(new[] { 1, 2, 5 }, items.Select(i => (int)i["No"]));
            // The unique index given in the configuration refuses a second "A".
            Assert.Equal(ResponseStatus.Error, Insert("Customer", "{\"Name\":\"Can\",\"Code\":\"A\"}").Status);
        }

        [Fact]
        public void ReadsWithTheQueryLanguage()
        {
            SeedCustomers();

            Assert.Equal("Ali,Veli,Ayse", Names("{}"));
            Assert.Equal("Veli", Names("{\"Name\":\"Veli\"}"));
            // Operators are written as properties that start with an asterisk. With ages 30, 40
            // and 50, *gt 40 leaves only the third customer.
            Assert.Equal("Ayse", Names("{\"Age\":{\"*gt\":40}}"));
            Assert.Equal("Veli,Ayse", Names("{\"Age\":{\"*gte\":40}}"));
            Assert.Equal("Ali", Names("{\"Age\":{\"*lt\":40}}"));
            Assert.Equal("Ali,Veli", Names("{\"Age\":{\"*lte\":40}}"));
            Assert.Equal("Ali,Ayse", Names("{\"Age\":{\"*neq\":40}}"));
            Assert.Equal("Ali,Ayse", Names("{\"Name\":{\"*in\":[\"Ali\",\"Ayse\"]}}"));
            Assert.Equal("Veli", Names("{\"Name\":{\"*nin\":[\"Ali\",\"Ayse\"]}}"));
            Assert.Equal("Ali,Ayse", Names("{\"Name\":{\"*like\":\"A%\"}}"));
            Assert.Equal("Ali,Ayse", Names("{\"*or\":{\"Name\":\"Ali\",\"Age\":{\"*gt\":40}}}"));
            // A dotted path reaches into a nested object, and on a foreign key field it reaches
            // into the referenced row.
            Assert.Equal("Ali,Ayse", Names("{\"Addr.Street\":\"Gul\"}"));
            Assert.Equal("Veli", Names("{\"CityId.Name\":\"Izmir\"}"));
            // Parameters are a JSON array of objects that map @-names to values, so @age 35 is put
            // into the condition.
            Assert.Equal("Veli,Ayse", Names("{\"Age\":{\"*gte\":\"@age\"}}", "[{\"@age\":35}]"));
            Assert.Equal("Ali,Veli", Names("{\"Name\":{\"*nin\":\"@names\"}}", "[{\"@names\":[\"Ayse\"],\"Type\":5,\"Array\":1}]"));

            // An incremental read returns only what changed after the given MaxDbTime.
            long maxDbTime = Select("{}").MaxDbTime;
            Assert.Empty(Select("{}", maxDbTime: maxDbTime).Items);
            int id = Insert("Customer", "{\"Name\":\"Can\",\"Age\":20}").InsertedIdentities[0];
            SelectResponse changed = Select("{}", maxDbTime: maxDbTime);
            Assert.Equal("Can", (string)JObject.Parse(changed.Items.Single())["Name"]);
            // ChangedItems lists the ids that changed after the given time.
            Assert.Equal(new[] { id }, changed.ChangedItems);
        }

        [Fact]
        public void UpdatesAndDeletes()
        {
            SeedCustomers();

            // Without Replace, the update part is merged: Age is set, and the dotted path changes
            // only Street inside Addr.
            UpdateResponse merged = _db.Update(new UpdateRequest() { CollectionName = "Customer", GetById = true, Id = 1, UpdatePart = "{\"Age\":31,\"Addr.Street\":\"Lale\"}" });
            Assert.Equal(1, merged.UpdateCount);
            JObject ali = Items("{\"Name\":\"Ali\"}").Single();
            Assert.Equal(31, (int)ali["Age"]);
            Assert.Equal("Lale", (string)ali["Addr"]["Street"]);
            // After the merge, two rows have Lale as their street.
            Assert.Equal("Ali,Veli", Names("{\"Addr.Street\":\"Lale\"}"));

            // Replace swaps in the whole document. Only the third customer is over 45, and its row
            // afterwards holds just Id and Name, as the exact text check below shows.
            UpdateResponse replaced = _db.Update(new UpdateRequest() { CollectionName = "Customer", Condition = "{\"Age\":{\"*gt\":45}}", UpdatePart = "{\"Id\":3,\"Name\":\"Zeynep\"}", Replace = true });
            Assert.Equal(1, replaced.UpdateCount);
            Assert.Equal("{\"Id\":3,\"Name\":\"Zeynep\"}", Select("{\"Name\":\"Zeynep\"}").Items.Single());

            // A delete by id and a delete by condition each report the ids they removed, which
            // leaves only the first customer.
            Assert.Equal(new[] { 2 }, _db.Delete(new DeleteRequest() { CollectionName = "Customer", GetById = true, Id = 2 }).DeletedIdentities);
            Assert.Equal(new[] { 3 }, _db.Delete(new DeleteRequest() { CollectionName = "Customer", Condition = "{\"Name\":\"Zeynep\"}" }).DeletedIdentities);
            Assert.Equal("Ali", Names("{}"));
        }

        [Fact]
        public void CreatesDropsAndUpdatesIndexesAndAUniqueIndexRefusesADuplicate()
        {
            SeedCustomers();
            IndexRequest request = new IndexRequest() { CollectionName = "Customer", IndexName = "IX_Name", IsUnique = true, Fields = Index("IX_Name", "Name", true).Fields };

            IndexResponse created = _db.CreateIndex(request);
            Assert.Equal(ResponseStatus.Success, created.Status);
            Assert.True(created.Valid);
            // Creating the same index again is refused with this error text.
            Assert.Equal("IndexAllreadyExists", _db.CreateIndex(request).ErrorMessage);
            // The new unique index already covers the existing rows, so a name that is already
            // present is refused while reads still work.
            Assert.Equal(ResponseStatus.Error, Insert("Customer", "{\"Name\":\"Ali\"}").Status);
            Assert.Equal("Veli", Names("{\"Name\":\"Veli\"}"));
            Assert.Equal(ResponseStatus.Success, _db.UpdateIndexStatistics(request).Status);
            // A deleted row's value is free again.
            _db.Delete(new DeleteRequest() { CollectionName = "Customer", GetById = true, Id = 2 });
            Assert.Equal(ResponseStatus.Success, Insert("Customer", "{\"Name\":\"Veli\"}").Status);

            // Once the index is dropped, the duplicate name goes in, and dropping the missing
            // index again is an error.
            Assert.Equal(ResponseStatus.Success, _db.DropIndex(request).Status);
            Assert.Equal(ResponseStatus.Success, Insert("Customer", "{\"Name\":\"Ali\"}").Status);
            Assert.Equal(ResponseStatus.Error, _db.DropIndex(request).Status);
        }

        [Fact]
        public void UpdatesAfterUpdatesThatDroppedIndexedFields()
        {
            // Integer keys have a fixed size, so twelve rows fill more than one index node.
            Configure(_db, "Customer", new string[0], new FkDefinition[0], Index("IX_No", "No", false, FieldDataType.Intager), Index("IX_Code", "Code", true, FieldDataType.Intager));
            for (int i = 1; i <= 12; i++)
                Insert("Customer", "{\"Name\":\"N" + i + "\",\"No\":" + i + ",\"Code\":" + i + "}");
            // Every second update drops the indexed fields, so index nodes lose their last keys.
            for (int i = 1; i <= 12; i++)
            {
                // Odd ids lose No and Code. Even ids get No and Code equal to their id plus 20, so
                // row 12 ends with Code 32.
                string fields = i % 2 == 1 ? "" : ",\"No\":" + (i + 20) + ",\"Code\":" + (i + 20);
                Assert.Equal(ResponseStatus.Success, _db.Update(new UpdateRequest() { CollectionName = "Customer", GetById = true, Id = i, UpdatePart = "{\"Id\":" + i + ",\"Name\":\"N" + i + "\"" + fields + "}", Replace = true }).Status);
            }

            // Row 5 lost its No in the loop, so after No 5 is merged into row 1, only that row
            // matches.
            Assert.Equal(1, _db.Update(new UpdateRequest() { CollectionName = "Customer", GetById = true, Id = 1, UpdatePart = "{\"No\":5}" }).UpdateCount);
            Assert.Equal("N1", Names("{\"No\":5}"));
            Assert.Equal("N12", Names("{\"Code\":32}"));
        }

        [Fact]
        public void DeletesRowsOfAStringIndexWhoseKeysDifferInLength()
        {
            // Merges and borrows put delimiting keys of another length into the index's inner
            // nodes, and one of them no longer fits its node.
            IndexDefinition index = Index("IX_Code", "Code", false);
            // Keys are n, four digits and then i*37 mod 90 x's, so they run from 5 to 94
            // characters and all fit in 120. For example, row 3 has 21 x's and a 26-character key.
            index.Fields[0].Size = 120;
            Configure(_db, "Indexed", new string[0], new FkDefinition[0], index);
            // Plain holds the same rows without an index and gives the reference result for every
            // query.
            Configure(_db, "Plain", new string[0], new FkDefinition[0]);
            string[] rows = Enumerable.Range(0, 400).Select(i => "{\"Code\":\"n" + i.ToString("0000") + new string('x', i * 37 % 90) + "\"}").ToArray();
            Insert("Indexed", rows);
            Insert("Plain", rows);
            // Rows are deleted out of id order, so borrows and merges meet inner nodes anywhere.
            foreach (int id in Enumerable.Range(0, 400).Where(i => i % 10 != 0).OrderBy(i => i * 7919 % 10007).Select(i => i + 1))
            {
                // Rows whose zero-based index is a multiple of ten are never deleted. The others
                // come in order of i*7919 mod 10007, and the +1 turns an index into the row's id,
                // so both collections lose the same rows.
                Assert.Equal(new[] { id }, _db.Delete(new DeleteRequest() { CollectionName = "Indexed", GetById = true, Id = id }).DeletedIdentities);
                Assert.Equal(new[] { id }, _db.Delete(new DeleteRequest() { CollectionName = "Plain", GetById = true, Id = id }).DeletedIdentities);
            }
            // With statistics the planner reads through the index.
            Assert.Equal(ResponseStatus.Success, _db.UpdateIndexStatistics(new IndexRequest() { CollectionName = "Indexed", IndexName = "IX_Code" }).Status);

            // The same comparison runs before and after a restart, so the index read back from
            // disk is checked too.
            foreach (bool restart in new[] { false, true })
            {
                if (restart)
                {
                    _db.Stop();
                    _db.Start("testdb");
                }
                // Each row's own JSON is used as an exact-match condition on Code, and a prefix
                // condition is added at the end.
                foreach (string condition in rows.Append("{\"Code\":{\"*like\":\"n0%\"}}"))
                {
                    List<string> plain = _db.Read(new SelectRequest() { CollectionName = "Plain", Condition = condition }).Items;
                    Assert.Equal(plain.OrderBy(i => i), _db.Read(new SelectRequest() { CollectionName = "Indexed", Condition = condition }).Items.OrderBy(i => i));
                }
            }
        }

        [Fact]
        public void DeletesRowsOfAStringIndexFromTheLastOneBackwards()
        {
            // Each inner node loses its last child first, which then merges with its left sibling.
            IndexDefinition index = Index("IX_Code", "Code", false);
            index.Fields[0].Size = 120;
            Configure(_db, "Indexed", new string[0], new FkDefinition[0], index);
            string[] rows = Enumerable.Range(0, 400).Select(i => "{\"Code\":\"n" + i.ToString("0000") + new string('x', i * 37 % 90) + "\"}").ToArray();
            Insert("Indexed", rows);
            // Ids 400 down to 2 are deleted, which leaves only the row of rows[0] for the final
            // read to find.
            for (int id = 400; id > 1; id--)
            {
                Assert.Equal(new[] { id }, _db.Delete(new DeleteRequest() { CollectionName = "Indexed", GetById = true, Id = id }).DeletedIdentities);
            }
            Assert.Equal(ResponseStatus.Success, _db.UpdateIndexStatistics(new IndexRequest() { CollectionName = "Indexed", IndexName = "IX_Code" }).Status);
            Assert.Single(_db.Read(new SelectRequest() { CollectionName = "Indexed", Condition = rows[0] }).Items);
        }

        [Fact]
        public void ReadsThroughAnIndexOfTwoFields()
        {
            IndexDefinition index = Index("IX_CityAge", "CityId", false, FieldDataType.Intager);
            // A second key field makes a composite key of CityId then Age, both integers.
            index.Fields.Add(new IndexKeyField() { FieldName = "Age", FieldType = FieldDataType.Intager, Size = 20 });
            Configure(_db, "Customer", new string[0], new FkDefinition[0], index);
            Insert("Customer",
                "{\"Name\":\"Ali\",\"CityId\":1,\"Age\":30}",
                "{\"Name\":\"Veli\",\"CityId\":1,\"Age\":40}",
                "{\"Name\":\"Ayse\",\"CityId\":2,\"Age\":30}",
                "{\"Name\":\"Can\",\"CityId\":2,\"Age\":40}",
                "{\"Name\":\"Deniz\",\"CityId\":3,\"Age\":30}");
            // With statistics the planner reads through the index.
            Assert.Equal(ResponseStatus.Success, _db.UpdateIndexStatistics(new IndexRequest() { CollectionName = "Customer", IndexName = "IX_CityAge" }).Status);

            // Two values on each field make four keys.
            Assert.Equal("Ali,Veli,Ayse,Can", Names("{\"CityId\":{\"*in\":[1,2]},\"Age\":{\"*in\":[30,40]}}"));
            // CityId above 1 with Age 30 matches cities 2 and 3, each of which has one row of that
            // age.
            Assert.Equal("Ayse,Deniz", Names("{\"CityId\":{\"*gt\":1},\"Age\":30}"));
        }

        [Fact]
        public void IndexesAWholeNumberInADecimalField()
        {
            Configure(_db, "Customer", new string[0], new FkDefinition[0], Index("IX_Debt", "Debt", false, FieldDataType.Decimal));

            // The first debt is the whole number 5 and the second is 2.5. Both go into the decimal
            // index, and a query for 5 finds the first.
            Assert.Equal(new[] { 1, 2 }, Insert("Customer", "{\"Name\":\"Ali\",\"Debt\":5}", "{\"Name\":\"Veli\",\"Debt\":2.5}").InsertedIdentities);
            Assert.Equal("Ali", Names("{\"Debt\":5}"));
        }

        [Fact]
        public void ReadsAConditionOnNull()
        {
            Configure(_db, "Customer", new string[0], new FkDefinition[0]);
            Insert("Customer", "{\"Name\":\"Ali\",\"Age\":30}", "{\"Name\":\"Veli\",\"Age\":null}");

            // A bare null and *eq null both match only the row whose Age is explicitly null.
            Assert.Equal("Veli", Names("{\"Age\":null}"));
            Assert.Equal("Veli", Names("{\"Age\":{\"*eq\":null}}"));
        }

        [Fact]
        public void ReadsAndIndexesAPropertyThatHoldsAnArray()
        {
            Configure(_db, "Customer", new string[0], new FkDefinition[0], Index("IX_Tags", "Tags", false));
            // Tags is an array in the first row, a single string in the second, and missing in the
            // third.
            Insert("Customer", "{\"Name\":\"Ali\",\"Tags\":[\"esnaf\",\"veresiye\"]}", "{\"Name\":\"Veli\",\"Tags\":\"esnaf\"}", "{\"Name\":\"Ayse\"}");

            // A scalar condition matches an array that contains the value.
            Assert.Equal("Ali", Names("{\"Tags\":\"veresiye\"}"));
            // With statistics the planner reads through the index, which holds each element.
            Assert.Equal(ResponseStatus.Success, _db.UpdateIndexStatistics(new IndexRequest() { CollectionName = "Customer", IndexName = "IX_Tags" }).Status);
            Assert.Equal("Ali,Veli", Names("{\"Tags\":\"esnaf\"}"));
        }

        [Fact]
        public void TransactionsCommitAndRollBack()
        {
            SeedCustomers();

            Guid tran = _db.BeginTransaction().TransactionId;
            int id = _db.Insert(new InsertRequest() { CollectionName = "Customer", TransactionId = tran, Data = new[] { "{\"Name\":\"Deniz\"}" } }).InsertedIdentities[0];
            // Inside the transaction, its own insert is visible both by condition and by id.
            // Outside it, the same query finds nothing.
            Assert.Equal("Deniz", Names("{\"Name\":\"Deniz\"}", null, tran));
            Assert.Single(_db.Read(new SelectRequest() { CollectionName = "Customer", GetById = true, Id = id, TransactionId = tran }).Items);
            Assert.Equal("", Names("{\"Name\":\"Deniz\"}"));
            Assert.Equal(ResponseStatus.Success, _db.RollbackTransaction(tran).Status);
            // After the rollback, the insert is gone for every reader.
            Assert.Equal("", Names("{\"Name\":\"Deniz\"}"));

            tran = _db.BeginTransaction().TransactionId;
            _db.Insert(new InsertRequest() { CollectionName = "Customer", TransactionId = tran, Data = new[] { "{\"Name\":\"Deniz\"}" } });
            Assert.Equal(ResponseStatus.Success, _db.CommitTransaction(tran).Status);
            Assert.Equal("Deniz", Names("{\"Name\":\"Deniz\"}"));

            // One that changed nothing is gone once committed, as a rolled-back one is.
            tran = _db.BeginTransaction().TransactionId;
            Assert.Equal(ResponseStatus.Success, _db.CommitTransaction(tran).Status);
            Assert.Equal(ResponseStatus.Error, _db.CommitTransaction(tran).Status);
        }

        [Fact]
        public void AWaiterIsWokenWhenTheTransactionHoldingItsRecordRollsBack()
        {
            SeedCustomers();
            Guid tran = _db.BeginTransaction().TransactionId;
            _db.Update(new UpdateRequest() { CollectionName = "Customer", GetById = true, Id = 2, TransactionId = tran, UpdatePart = "{\"Age\":41}" });
            _db.CommitTransaction(tran);
            // The transaction is used again after its commit and locks record 1.
            _db.Update(new UpdateRequest() { CollectionName = "Customer", GetById = true, Id = 1, TransactionId = tran, UpdatePart = "{\"Age\":31}" });
            Guid other = _db.BeginTransaction().TransactionId;
            // This update from a second transaction needs record 1, which the first transaction
            // holds, so it blocks, and 300 ms later it must still be running.
            Task<UpdateResponse> waiter = Task.Run(() => _db.Update(new UpdateRequest() { CollectionName = "Customer", GetById = true, Id = 1, TransactionId = other, UpdatePart = "{\"Age\":32}" }));
            Thread.Sleep(300);
            Assert.False(waiter.IsCompleted);

            _db.RollbackTransaction(tran);

            // Rolling back the holder releases record 1, and the waiter must then finish
            // successfully within 5 s.
            Assert.True(waiter.Wait(5000));
            Assert.Equal(ResponseStatus.Success, waiter.Result.Status);
        }

        [Fact]
        public void HandsOutSequenceNumbersAndKeepsThemAcrossARestart()
        {
            Configure(_db, "Order", new[] { "No" }, new FkDefinition[0]);
            Insert("Order", "{\"No\":0}");
            // The inserted row took No 1 from the sequence, so the next number handed out is 2.
            Assert.Equal(2, _db.GetSequenceNumber("Order", "No").SequenceNumber);

            _db.Stop();
            _db.Start("testdb");

            // The counter resumes at 3 after the restart. Id's sequence gives 2 after the single
            // row with id 1, and a field with no sequence yields an error text.
            Assert.Equal(3, _db.GetSequenceNumber("Order", "No").SequenceNumber);
            Assert.Equal(2, _db.GetSequenceNumber("Order", "Id").SequenceNumber);
            Assert.Equal("SequenceNotFound", _db.GetSequenceNumber("Order", "Total").ErrorMessage);
        }

        [Fact]
        public void KeepsDataAcrossStopAndStart()
        {
            SeedCustomers();
            _db.Update(new UpdateRequest() { CollectionName = "Customer", GetById = true, Id = 2, UpdatePart = "{\"Age\":41}" });

            _db.Stop();
            _db.Start("testdb");

            Assert.Equal("Ali,Veli,Ayse", Names("{}"));
            Assert.Equal("Veli", Names("{\"Age\":41}"));
            // The next id after the restart is 4, following the three seeded rows.
            Assert.Equal(new[] { 4 }, Insert("Customer", "{\"Name\":\"Can\"}").InsertedIdentities);
        }

        [Fact]
        public void KeepsTheRowsAfterAMappingRowThatCannotBeRead()
        {
            SeedCustomers();
            _db.Stop();
            // Spoils the second of the three rows of Customer's mapping file.
            string map = Path.Combine("testdb", "Data", "Customer", "1.mapdb");
            using (FileStream file = new FileStream(map, FileMode.Open))
            {
                file.Position = file.Length / 3;
                // Four bytes are written over that spot, so that row cannot be read at the next
                // start.
                file.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0x7F }, 0, 4);
            }
            _db.Start("testdb");
            // This row is inserted after a start that met the spoiled mapping row. After one more
            // restart, all four rows must be listed, the old three included.
            Insert("Customer", "{\"Name\":\"Can\"}");

            _db.Stop();
            _db.Start("testdb");

            // The new row does not take the place of Ayse's row.
            Assert.Equal("Ali,Veli,Ayse,Can", Names("{}"));
        }

        [Fact]
        public void EstimatesASearchWithNoIndexDataAtTheHighestCost()
        {
            IndexSearchRequest request = new IndexSearchRequest() { FieldCount = 1 };
            request.AddValue(0, new byte[] { 1 });
            PlanItemEstimation estimation = new PlanItemEstimation();
            // With null index data, the estimate is double.MaxValue both for a search by value
            // and, below, for one with a StartPoint set.
            request.SetEstimatedCost(null, estimation);
            Assert.Equal(double.MaxValue, estimation.Cost);

            request.StartPoint = new byte[] { 1 };
            estimation = new PlanItemEstimation();
            request.SetEstimatedCost(null, estimation);
            Assert.Equal(double.MaxValue, estimation.Cost);
        }

        private static IndexEntryBase Entry(int id)
        {
            // The key holds the id's bytes from BitConverter and the data pointer carries the same
            // id, so an entry is identified by its id in both places.
            return new IndexEntryBase() { Key = BitConverter.GetBytes(id), DataPointer = new DataPointer() { Id = id } };
        }

        [Fact]
        public void ALeafKeepsItsSizeWhenTheEntryToRemoveDoesNotMatch()
        {
            // Both leaves have a fixed key size and a MaxSize of 30. The left leaf holds entries 1
            // and 2, and the right leaf holds 3, 4 and 5.
            IndexLeafNode node = new IndexLeafNode() { MaxSize = 30, FixKeySize = true };
            IndexLeafNode right = new IndexLeafNode() { MaxSize = 30, FixKeySize = true };
            foreach (int id in new[] { 1, 2 })
                node.AddKey(Entry(id));
            foreach (int id in new[] { 3, 4, 5 })
                right.AddKey(Entry(id));
            int size = node.Size;

            // Entry 2 is passed with position 0, where entry 1 sits, so removal and redistribution
            // must both return false and leave the size and key count unchanged.
            Assert.False(node.RemoveEntry(0, Entry(2)));
            Assert.Equal(size, node.Size);
            Assert.False(node.Redistribute(right, 0, 0, Entry(2)));
            Assert.Equal(size, node.Size);
            Assert.Equal(2, node.KeyCount);
        }

        private Db Crash(params string[] args)
        {
            // Runs this test assembly as a program in the test's folder, so the crash store is
            // created next to testdb.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = _folder };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ERP.Tests.dll"));
            info.ArgumentList.Add(EngineCrashProgram.Command);
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using (Process process = Process.Start(info))
            {
                // The engine's threads are background threads, so the process ends without Stop.
                bool exited = process.WaitForExit(90000);
                // 90 s covers the late variant's pauses of 32 s and 1 s, and a process still
                // running is killed before the assert fails, so none is left behind.
                if (!exited)
                    process.Kill();
                Assert.True(exited);
                Assert.Equal(0, process.ExitCode);
            }
            // The returned engine opens the store the child left behind, and the caller must stop
            // it.
            Db db = new Db();
            db.Start(EngineCrashProgram.DatabaseName);
            return db;
        }

        private static string CrashNames(Db db)
        {
            SelectResponse response = db.Read(new SelectRequest() { CollectionName = "Customer", Condition = "{}" });
            // Null Items count as no rows, and names are sorted so the result does not depend on
            // read order.
            return string.Join(",", (response.Items ?? new List<string>()).Select(i => (string)JObject.Parse(i)["Name"]).OrderBy(n => n));
        }

        [Fact]
        public void RecoversTheLogOfAProcessThatDiedWithoutStop()
        {
            Db db = Crash();
            try
            {
                // The child inserted two rows and renamed the first one, so the recovered log must
                // yield the renamed row and the second row.
                Assert.Equal("Ayse,Veli", CrashNames(db));
                // The unique index was rebuilt from the log.
                Assert.Equal(ResponseStatus.Error, db.Insert(new InsertRequest() { CollectionName = "Customer", Data = new[] { "{\"Name\":\"Ayse\"}" } }).Status);
            }
            finally
            {
                db.Stop();
            }
        }

        [Fact]
        public void RecoversAWriteMadeAfterTheFirstFlush()
        {
            Db db = Crash(EngineCrashProgram.Late);
            try
            {
                // In the late run, the second row was deleted after the data files were first
                // written. Only the renamed first row remains, and the deleted row's name is free
                // for a new insert under the unique index.
                Assert.Equal("Ayse", CrashNames(db));
                Assert.Equal(ResponseStatus.Success, db.Insert(new InsertRequest() { CollectionName = "Customer", Data = new[] { "{\"Name\":\"Veli\"}" } }).Status);
            }
            finally
            {
                db.Stop();
            }
        }

        [Fact]
        public void RestoresABackupWithItsRecentChangesAndShrinks()
        {
            SeedCustomers();
            Assert.Equal(ResponseStatus.Success, _db.Shrink(new ShrinkRequest() { CollectionName = "Customer" }).Status);
            string backups = Path.Combine(_folder, "backups");
            Assert.Equal(ResponseStatus.Success, _db.Backup(new BackupRequest() { BackupDirectory = backups, BackupFileName = "first" }).Status);
            Insert("Customer", "{\"Name\":\"Can\"}");
            _db.Delete(new DeleteRequest() { CollectionName = "Customer", GetById = true, Id = 1 });

            // The backup is named here by its full path with the .lbbak extension. After the
            // restore, the three rows as they were at backup time come back, without the later
            // insert and delete.
            RestoreResponse restored = _db.Restore(new RestoreRequest() { BackupDirectory = backups, BackupFileName = Path.Combine(backups, "first.lbbak") });

            Assert.Equal(ResponseStatus.Success, restored.Status);
            Assert.Equal("Ali,Veli,Ayse", Names("{}"));
        }

        [Fact]
        public void ATransactionReadsItsOwnInsertThroughAnIndex()
        {
            Configure(_db, "Customer", new string[0], new FkDefinition[0], Index("IX_Name", "Name", false));
            Insert("Customer", "{\"Name\":\"Ali\"}");
            // With statistics the planner reads through the index.
            _db.UpdateIndexStatistics(new IndexRequest() { CollectionName = "Customer", IndexName = "IX_Name" });
            Guid tran = _db.BeginTransaction().TransactionId;
            _db.Insert(new InsertRequest() { CollectionName = "Customer", TransactionId = tran, Data = new[] { "{\"Name\":\"Deniz\"}" } });

            // Reading through the index inside the transaction finds both its uncommitted insert
            // and the committed row.
            Assert.Equal("Deniz", Names("{\"Name\":\"Deniz\"}", null, tran));
            Assert.Equal("Ali", Names("{\"Name\":\"Ali\"}", null, tran));
            _db.RollbackTransaction(tran);
        }

        [Fact]
        public void RestoresABackupWrittenOverALongerOneOfTheSameName()
        {
            SeedCustomers();
            string backups = Path.Combine(_folder, "backups");
            // small holds the three seeded rows. daily is first written with 103 rows, then
            // written again after small is restored.
            _db.Backup(new BackupRequest() { BackupDirectory = backups, BackupFileName = "small" });
            Insert("Customer", Enumerable.Range(0, 100).Select(i => "{\"Name\":\"" + Guid.NewGuid() + "\"}").ToArray());
            _db.Backup(new BackupRequest() { BackupDirectory = backups, BackupFileName = "daily" });
            _db.Restore(new RestoreRequest() { BackupDirectory = backups, BackupFileName = "small" });
            // This archive is shorter than the one of the same name it replaces.
            _db.Backup(new BackupRequest() { BackupDirectory = backups, BackupFileName = "daily" });

            // Restoring the second daily archive must give the three rows, not the longer content
            // it overwrote.
            Assert.Equal(ResponseStatus.Success, _db.Restore(new RestoreRequest() { BackupDirectory = backups, BackupFileName = "daily" }).Status);
            Assert.Equal("Ali,Veli,Ayse", Names("{}"));
        }

        [Fact]
        public void StartsWhenTheSequenceFileEndsInPartOfAValue()
        {
            Configure(_db, "Order", new[] { "No" }, new FkDefinition[0]);
            Insert("Order", "{\"No\":0}");
            _db.Stop();
            // A write cut short by a crash leaves fewer than 8 bytes for the last value.
            using (FileStream file = new FileStream(Path.Combine("testdb", "sequencesData.lbsys"), FileMode.Append))
                file.Write(new byte[4], 0, 4);

            _db.Start("testdb");

            // The four zero bytes appended after the stop leave the counter as it was: the next No
            // is 2, as it would be without them.
            Assert.Equal(2, _db.GetSequenceNumber("Order", "No").SequenceNumber);
        }
    }
}
