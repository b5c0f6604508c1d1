/*
 * Tests the client data source against the storage engine, which keeps its files under the working
 * directory. Every test gets a new temporary folder as its working directory and drops it in
 * Dispose after closing the shared connection, so no test sees another's data. The tests connect
 * ShopDataSource, often twice, to check that what one connection saves another reads back, and
 * cover sequences, save and read, backup and restore, filters built into engine conditions or run
 * in memory, lists that follow later writes, nested transactions and rollback when a save fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ERP.Tests.Client.Model;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using PRISAREN.Client.Cache;
using PRISAREN.Client.Configuration;
using PRISAREN.Client.Framework;
using Xunit;

namespace ERP.Tests.Client
{
    public class DataSourceTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID name per test instance keeps each test's files apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid().ToString("N"));
        private readonly string _startFolder = Environment.CurrentDirectory;

        public DataSourceTests()
        {
            Directory.CreateDirectory(_folder);
            // The engine places its files under the current directory, so this points it at the
            // empty folder.
            Environment.CurrentDirectory = _folder;
        }

        public void Dispose()
        {
            // The connection is closed first, and the folder stops being the working directory
            // before it is deleted with all its files.
            ConnectionManager.GetInstance().Close();
            Environment.CurrentDirectory = _startFolder;
            Directory.Delete(_folder, true);
        }

        private static ShopDataSource Connect()
        {
            ShopDataSource db = new ShopDataSource();
            db.Connect();
            return db;
        }

        // Reads on a worker thread, so a read that hangs fails the test instead of the run.
        private static List<T> Read<T>(DataSet<T> set, FilterContext context = null)
        {
            Task<List<T>> read = Task.Run(() => set.GetItems(context).ToList());
            Assert.True(read.Wait(TimeSpan.FromSeconds(20)), "GetItems did not return");
            // If the read threw, Result rethrows it wrapped in an AggregateException.
            return read.Result;
        }

        private static int[] Ids(IEnumerable<Customer> customers)
        {
            // Sorting the ids keeps comparisons independent of the order the engine returns rows
            // in.
            return customers.Select(c => c.Id).OrderBy(id => id).ToArray();
        }

        private static int[] Ids(IEnumerable<Order> orders)
        {
            return orders.Select(o => o.Id).OrderBy(id => id).ToArray();
        }

        [Fact]
        public void ConnectCreatesTheSetsAndConfiguresTheirCollections()
        {
            ShopDataSource db = new ShopDataSource();
            // The sets exist only after Connect.
            Assert.Null(db.Orders);

            db.Connect();

            Assert.Same(db, db.Orders.DataSource);
            Assert.Same(db, db.Customers.DataSource);
            // The engine has each collection with its id sequence and the lines' sequential id.
            Assert.Equal(1, db.Customers.GetSequence("Id"));
            Assert.Equal(1, db.Orders.GetSequence("Lines.Id"));
            Assert.Equal(2, db.Orders.GetSequence("Lines.Id"));
            // An unknown collection throws a plain Exception whose message is SequenceNotFound.
            Assert.Equal("SequenceNotFound", Assert.Throws<Exception>(() => db.GetSequenceNumber("Missing", "Id")).Message);
        }

        [Fact]
        public void SavedEntitiesAreReadBack()
        {
            ShopDataSource db = Connect();
            Customer ali = new Customer { Name = "Ali", Scores = new List<int> { 1, 2 } };
            Customer ayse = new Customer { Name = "Ayşe" };
            db.Customers.Add(ayse);
            Order order = new Order { Customer = ali, Quantity = 2, Total = 10.5m, Date = new DateTime(2024, 5, 1) };
            order.Lines = new List<OrderLine> { new OrderLine { Id = db.Orders.GetSequence("Lines.Id"), Product = "Çay" } };
            // The new customer is added with the order that refers to it.
            db.Orders.Add(order);
            Assert.True(db.SaveChanges());
            // Saving gives the customer, added only through the order, an id and copies it into
            // the order's CustomerId.
            Assert.True(ali.Id > 0);
            Assert.Equal(ali.Id, order.CustomerId);

            ali.Name = "Ali Veli";
            db.Customers.Update(ali);
            db.Customers.Delete(ayse);
            Assert.True(db.SaveChanges());

            // A second connection reads from the engine, so the asserts below check what was
            // stored.
            ShopDataSource other = Connect();
            Order read = (Order)other.Orders.GetItemById(order.Id);
            Assert.Equal(10.5m, read.Total);
            Assert.Equal(new DateTime(2024, 5, 1), read.Date);
            Assert.Equal(1, read.Lines.Single().Id);
            Assert.Equal("Ali Veli", read.Customer.Name);
            Assert.Equal(new[] { 1, 2 }, read.Customer.Scores);
            // Ayşe was deleted in the second save, so only Ali remains.
            Assert.Equal(new[] { ali.Id }, Ids(Read(other.Customers)));
            FilterContext byName = new FilterContext().AddFilter(new TextFilter { FieldName = "Name", Value = "Ali Veli" });
            Assert.Equal(new[] { ali.Id }, Ids(Read(other.Customers, byName)));
            // No order has Quantity 3, so the read gives an empty list.
            Assert.Empty(Read(other.Orders, new FilterContext().AddFilter(new IntFilter { FieldName = "Quantity", Value = 3 })));
        }

        [Fact]
        public void ARestoreByNameBringsTheBackedUpRowsBack()
        {
            ShopDataSource db = Connect();
            Customer ali = new Customer { Name = "Ali" };
            db.Customers.Add(ali);
            db.SaveChanges();
            string backups = Path.Combine(_folder, "backups");
            // The backup is stored under the name first in the backups folder and holds only Ali.
            db.Backup("first", backups);
            db.Customers.Add(new Customer { Name = "Can" });
            db.SaveChanges();
            Assert.Equal(2, Read(db.Customers).Count);

            // A name with no backup is refused before the database is touched.
            Assert.Throws<Exception>(() => db.Restore("missing", null, backups));
            // A new connection still sees both customers after the refused restore.
            Assert.Equal(2, Read(Connect().Customers).Count);
            db.Restore("first", null, backups);

            // After the restore only Ali is back, and the save below shows the data source still
            // accepts writes.
            Assert.Equal(new[] { ali.Id }, Ids(Read(db.Customers)));
            db.Customers.Add(new Customer { Name = "Deniz" });
            Assert.True(db.SaveChanges());
        }

        [Fact]
        public void FiltersSelectTheMatchingRows()
        {
            ShopDataSource db = Connect();
            Customer ali = new Customer { Name = "Ali", Active = true, Kind = Kind.Retail };
            Customer ayse = new Customer { Name = "Ay\"se", Active = false, Kind = Kind.Wholesale };
            Customer can = new Customer { Name = "Can", Active = true };
            Order o1 = new Order { Customer = ali, Quantity = 1, Total = 5.5m, Date = new DateTime(2024, 1, 1) };
            Order o2 = new Order { Customer = ayse, Quantity = 3, Total = 12.25m, Date = new DateTime(2024, 2, 1) };
            Order o3 = new Order { Customer = can, Quantity = 5, Total = 20m, Date = new DateTime(2024, 3, 1) };
            // The customers are saved only through their orders.
            db.Orders.Add(o1);
            db.Orders.Add(o2);
            db.Orders.Add(o3);
            db.SaveChanges();

            Func<FilterBase[], int[]> customers = filters => Ids(Read(db.Customers, filters.Aggregate(new FilterContext(), (c, f) => c.AddFilter(f))));
            Func<FilterBase[], int[]> orders = filters => Ids(Read(db.Orders, filters.Aggregate(new FilterContext(), (c, f) => c.AddFilter(f))));
            // The value a followed by the like character matches names that start with a or A: Ali
            // and Ay"se, but not Can, whose a comes second.
            Assert.Equal(new[] { ali.Id, ayse.Id }, customers(new FilterBase[] { new TextFilter { FieldName = "Name", FilterType = FilterType.Like, Value = "a", ValueSuffix = FilterBase.LikeChar } }));
            // A quote inside the value is matched as written.
            Assert.Equal(new[] { ayse.Id }, customers(new FilterBase[] { new TextFilter { FieldName = "Name", Value = "Ay\"se" } }));
            Assert.Equal(new[] { ali.Id, can.Id }, customers(new FilterBase[] { new BoolFilter { FieldName = "Active", Value = true } }));
            // Can is given no kind, so only Ay"se matches Wholesale.
            Assert.Equal(new[] { ayse.Id }, customers(new FilterBase[] { new EnumFilter<Kind> { FieldName = "Kind", Value = Kind.Wholesale } }));
            Assert.Equal(new[] { o2.Id, o3.Id }, orders(new FilterBase[] { new IntFilter { FieldName = "Quantity", FilterType = FilterType.Greater, Value = 1 } }));
            // Totals 5.5 and 12.25 are at most 12.25; 20 is not.
            Assert.Equal(new[] { o1.Id, o2.Id }, orders(new FilterBase[] { new DecimalFilter { FieldName = "Total", FilterType = FilterType.LessAndEqual, Value = 12.25m } }));
            Assert.Equal(new[] { o2.Id, o3.Id }, orders(new FilterBase[] { new DateTimeFilter { FieldName = "Date", FilterType = FilterType.GreaterAndEqual, Value = new DateTime(2024, 2, 1) } }));
            // The entity filter compares CustomerId with the Id of the customer given as its
            // value.
            Assert.Equal(new[] { o2.Id }, orders(new FilterBase[] { new EntityFilter<Customer> { FieldName = "CustomerId", ValueProperty = "Id", Value = ayse } }));
            Assert.Equal(new[] { o1.Id, o3.Id }, orders(new FilterBase[] { new EntityListFilter<Customer> { FieldName = "CustomerId", ValueProperty = "Id", FilterType = FilterType.In, Value = new List<Customer> { ali, can } } }));
            // Written out without parameters, a list filter gives one flat list.
            FilterBase notIn = new EntityListFilter<Customer> { FieldName = "CustomerId", ValueProperty = "Id", FilterType = FilterType.NotIn, Value = new List<Customer> { ali, can } };
            // The ids are written inline, separated by commas with no spaces.
            Assert.Equal($"\"f0$CustomerId\" : {{\"*nin\" : [{ali.Id},{can.Id}]}}", notIn.GetCondition());
            // A dotted field name reaches into the order's customer.
            Assert.Equal(new[] { o3.Id }, orders(new FilterBase[] { new TextFilter { FieldName = "CustomerId.Name", Value = "Can" } }));

            // Total > 5.5 and (customer Ali or Quantity 3) and (Quantity 3 or 5): a child group
            // with the same operator joins its parent, the others are keyed by their operator.
            FilterContext root = new FilterContext();
            root.AddChild(new FilterContext().AddFilter(new DecimalFilter { FieldName = "Total", FilterType = FilterType.Greater, Value = 5.5m }));
            root.AddChild(new FilterContext { Operator = "*or" }.AddFilter(new IntFilter { FieldName = "CustomerId", Value = ali.Id }).AddFilter(new IntFilter { FieldName = "Quantity", Value = 3 }));
            root.AddChild(new FilterContext { Operator = "*or" }.AddFilter(new IntFilter { FieldName = "Quantity", Value = 3 }).AddFilter(new IntFilter { FieldName = "Quantity", Value = 5 }));
            // Worked through: o1 fails Total > 5.5 with 5.5; o3 has Quantity 5 and belongs to Can,
            // so it fails the Ali-or-3 group; o2, with 12.25 and Quantity 3, passes all three.
            Assert.Equal(new[] { o2.Id }, Ids(Read(db.Orders, root)));
            FilterContext orRoot = new FilterContext { Operator = "*or" };
            orRoot.AddFilter(new IntFilter { FieldName = "Quantity", Value = 1 }).AddFilter(new IntFilter { FieldName = "Quantity", Value = 5 });
            // With the or operator on the root itself, either quantity matches: 1 gives o1 and 5
            // gives o3.
            Assert.Equal(new[] { o1.Id, o3.Id }, Ids(Read(db.Orders, orRoot)));

            // The same comparisons on objects in memory.
            FilterContext greater = new FilterContext().AddFilter(new IntFilter { FieldName = "Quantity", FilterType = FilterType.Greater, Value = 2 })
                .AddFilter(new DecimalFilter { FieldName = "Total", FilterType = FilterType.Less, Value = 20m })
                .AddFilter(new DateTimeFilter { FieldName = "Date", FilterType = FilterType.GreaterAndEqual, Value = new DateTime(2024, 2, 1) });
            // Only o2 passes all three: o1 has Quantity 1, and o3's Total 20 is not less than 20.
            Assert.Equal(new[] { false, true, false }, new[] { o1, o2, o3 }.Select(o => greater.ExecuteFilter(o) == true));
        }

        [Fact]
        public void AConfigurationReadsItsLoadFlagsAndTheRootsOwnKey()
        {
            DataSetConfiguration config = new DataSetConfiguration(typeof(Supplier));
            Assert.True(config.LoadAllItems);
            Assert.True(config.LoadAllRelations);
            // The nested model's key is not the supplier's.
            Assert.Equal(7, config.GetIdentity(new Supplier { Id = 7, Contact = new Contact { Id = 3 } }));
        }

        [Fact]
        public void ANewItemJoinsAFilteredListOnlyWhenItMatches()
        {
            ShopDataSource db = Connect();
            db.Customers.Add(new Customer { Name = "Anka" });
            db.SaveChanges();
            // The list is read once here and then not read again.
            DataList<Customer> found = db.Customers.GetItems(new FilterContext().AddFilter(new TextFilter { FieldName = "Name", FilterType = FilterType.Like, Value = "An", ValueSuffix = FilterBase.LikeChar }));

            db.Customers.Add(new Customer { Name = "Zeta Yapı" });
            db.Customers.Add(new Customer { Name = "Antalya" });
            db.SaveChanges();

            // Antalya, saved after the read, joins the filtered list because it starts with An;
            // Zeta Yapı does not match and stays out.
            Assert.Equal(new[] { "Anka", "Antalya" }, found.Select(c => c.Name));
        }

        [Fact]
        public void AnEditOfAnItemReadByIdSurvivesAReadOfItsSet()
        {
            ShopDataSource db = Connect();
            Customer ali = new Customer { Name = "Ali" };
            db.Customers.Add(ali);
            db.Customers.Add(new Customer { Name = "Can" });
            db.SaveChanges();
            ShopDataSource other = Connect();
            Customer read = (Customer)other.Customers.GetItemById(ali.Id);
            read.Name = "Ali Veli";
            other.Customers.Update(read);

            // A full read of the set between the edit and the save must not replace the edited
            // object with the stored one.
            Read(other.Customers);
            other.SaveChanges();

            Assert.Equal("Ali Veli", ((Customer)Connect().Customers.GetItemById(ali.Id)).Name);
        }

        [Fact]
        public void NestedTransactionsCommitOrRollBackTheEngineAndTheCache()
        {
            ShopDataSource db = Connect();
            Customer ali = new Customer { Name = "Ali", Kind = Kind.Retail, Scores = new List<int> { 1, 3 }, Tags = new List<string> { "a" } };
            db.Customers.Add(ali);
            db.BeginTransaction();
            db.BeginTransaction();
            db.SaveChanges();
            db.CommitTransaction();
            // Only the second commit, matching the first begin, makes the save visible, which the
            // other connection checks.
            db.CommitTransaction();
            ShopDataSource other = Connect();
            Assert.Equal("Ali", ((Customer)other.Customers.GetItemById(ali.Id)).Name);

            db.BeginTransaction();
            ali.Name = "Veli";
            ali.Kind = Kind.Wholesale;
            // Scores is changed in place while Tags gets a new list; the rollback below restores
            // both.
            ali.Scores.Add(5);
            ali.Tags = new List<string> { "b" };
            db.Customers.Update(ali);
            Customer can = new Customer { Name = "Can" };
            db.Customers.Add(can);
            db.BeginTransaction();
            db.SaveChanges();
            db.CommitTransaction();
            // The inner commit does not survive the outer rollback: the cached object goes back to
            // its committed values and Can is neither stored nor listed.
            db.RollbackTransaction();

            Assert.Equal("Ali", ali.Name);
            Assert.Equal(Kind.Retail, ali.Kind);
            Assert.Equal(new[] { 1, 3 }, ali.Scores);
            Assert.Equal(new[] { "a" }, ali.Tags);
            Assert.Equal(new[] { ali.Id }, Ids(Read(db.Customers)));
            Assert.Equal(new[] { ali.Id }, Ids(Read(Connect().Customers)));
        }

        [Fact]
        public void SaveChangesRollsBackWhenTheEngineRefusesAChange()
        {
            ShopDataSource db = Connect();
            // A unique index on Name makes the engine refuse the second Ali below.
            db.CreateIndex(new IndexRequest { CollectionName = "Customer", IndexName = "CustomerName", IsUnique = true, Fields = new List<IndexKeyField> { new IndexKeyField { FieldName = "Name", FieldType = FieldDataType.String } } });
            Customer ali = new Customer { Name = "Ali" };
            db.Customers.Add(ali);
            db.SaveChanges();

            ali.Kind = Kind.Retail;
            db.Customers.Update(ali);
            db.Customers.Add(new Customer { Name = "Deniz" });
            db.Customers.Add(new Customer { Name = "Ali" });
            // The whole save fails, so the update to Ali and the new Deniz are dropped together.
            Assert.Throws<Exception>(() => db.SaveChanges());

            // The in-memory object is rolled back too, to the kind it had before the failed save.
            Assert.Equal(Kind.None, ali.Kind);
            Assert.Equal(new[] { "Ali" }, Read(Connect().Customers).Select(c => c.Name));
        }

        [Fact]
        public void ListsFollowOtherWritersAndTheDatabaseOpensAgainAfterClose()
        {
            ShopDataSource db = Connect();
            Customer can = new Customer { Name = "Can" };
            Customer ayse = new Customer { Name = "Ayşe" };
            Customer ali = new Customer { Name = "Ali" };
            Customer ece = new Customer { Name = "Ece", Scores = new List<int> { 1, 2 } };
            foreach (Customer customer in new[] { can, ayse, ali, ece })
            {
                db.Customers.Add(customer);
            }
            db.SaveChanges();
            DataList<Customer> all = db.Customers.GetItems();
            // A customer saved here joins the list on commit.
            Customer fatma = new Customer { Name = "Fatma" };
            db.Customers.Add(fatma);
            db.SaveChanges();
            // The list read before the save holds the very objects that were saved, Fatma
            // included.
            Assert.Same(ece, all.GetById(ece.Id));
            Assert.Same(fatma, all.GetById(fatma.Id));

            ShopDataSource other = Connect();
            other.Customers.DeleteInstantly(ali.Id);
            other.Customers.DeleteInstantly(ayse.Id);
            Customer deniz = new Customer { Name = "Deniz" };
            other.Customers.Add(deniz);
            Customer otherEce = (Customer)other.Customers.GetItemById(ece.Id);
            otherEce.Name = "Ece Su";
            other.Customers.Update(otherEce);
            // Deletes through DeleteInstantly and the save on the other connection change the
            // engine while db's list is untouched.
            other.SaveChanges();

            // Reading the set again brings db up to date: Ali and Ayşe are gone and Deniz has
            // joined.
            Assert.Equal(new[] { can.Id, ece.Id, fatma.Id, deniz.Id }, Ids(Read(db.Customers)));
            Assert.Same(fatma, all.GetById(fatma.Id));
            // The object db already held is updated in place with the other writer's name.
            Assert.Equal("Ece Su", ece.Name);
            other.Customers.DeleteInstantly(fatma.Id);
            // Started on its own thread, so the read resumes on another one.
            Task<DataList<Customer>> readAsync = Task.Factory.StartNew(() => db.Customers.GetItemsAsync().Result, TaskCreationOptions.LongRunning);
            Assert.True(readAsync.Wait(TimeSpan.FromSeconds(20)), "GetItemsAsync did not return");
            Assert.Equal(new[] { can.Id, ece.Id, deniz.Id }, Ids(readAsync.Result));
            // The async read refreshes the same list object instead of making a new one, and
            // Fatma's later delete is seen.
            Assert.Same(all, db.Customers.CurrentList);
            // Refreshing keeps Ece's list values as stored.
            Assert.Equal(new[] { 1, 2 }, ece.Scores);

            db.Close();
            ShopDataSource again = Connect();
            // After Close, a new connection opens the same files and reads the same rows.
            Assert.Equal(new[] { can.Id, ece.Id, deniz.Id }, Ids(Read(again.Customers)));

            // The first row (Deniz, the engine reads him first) is removed before it is built;
            // the rows after it, one added without a key among them, move up and keep their keys.
            DataList<Customer> fresh = Connect().Customers.GetItems();
            fresh.Add(new Customer { Name = "Gül" });
            fresh.RemoveAt(0);
            Assert.Null(fresh.GetById(deniz.Id));
            Assert.Equal("Can", fresh.GetById(can.Id).Name);
            Assert.Equal(new[] { "Can", "Ece Su", "Gül" }, fresh.Select(c => c.Name));
        }
    }
}
