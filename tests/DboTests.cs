/*
 * Exercises DbDapper and DbFluentData against the database shared through the "database"
 * collection, and checks each call by reading the tables back through DbDapper. xUnit builds a new
 * DboTests for every test, so the constructor's reset runs before each one. Every test therefore
 * starts with Item rows 1 ("one", Qty 5) and 2 ("two", Qty 7) and an empty Person table. Tests in
 * one collection share one StandIn and do not run in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using test.DBO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Qty is nullable because rows inserted without it read back as null, as FluentInsert checks.
    /// </summary>
    public class Item
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int? Qty { get; set; }
    }

    public class Person
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int? Age { get; set; }
    }

    /// <summary>
    /// Each public call of DbDapper and DbFluentData against the stand-in, on tables Item and Person.
    /// </summary>
    [Collection("database")]
    public class DboTests
    {
        readonly DbDapper dapper;
        /// <summary>
        /// Built from the same connection string as the fixture's DbDapper, so both reach the same
        /// tables.
        /// </summary>
        readonly DbFluentData fluent = new DbFluentData(StandIn.ConnectionString);

        public DboTests(StandIn standIn)
        {
            dapper = standIn.Db;
            // Person is emptied as well, so only the seeded Item rows exist when a test starts.
            dapper.Execute("delete from Item; delete from Person");
            dapper.Execute("insert into Item (ID, Name, Qty) values (1, @a, 5), (2, @b, 7)", new { a = "one", b = "two" });
        }

        [Fact]
        public async Task DapperExecuteAndQuery()
        {
            dapper.Execute("insert into Item (ID, Name, Qty) values (@ID, @Name, @Qty)", new Item { ID = 3, Name = "three", Qty = 9 });
            Assert.Equal(new[] { "one", "two", "three" }, dapper.Query<Item>("select * from Item order by ID").Select(i => i.Name));
            Assert.Equal(7, dapper.QueryFirst<Item>("select * from Item where ID = @id", new { id = 2 }).Qty);
            Assert.Null(dapper.QueryFirstOrDefault<Item>("select * from Item where ID = 99"));
            // Two seeded rows plus the row with ID 3 inserted above give a count of 3.
            Assert.Equal(3, dapper.ExecuteScalar<int>("select count(*) from Item"));

            // The result is the affected row count, and only ID 3 matches.
            Assert.Equal(1, await dapper.ExecuteAsync("update Item set Qty = @qty where ID = @id", new { qty = 8, id = 3 }));
            Assert.Equal(8, (await dapper.QueryFirstAsync<Item>("select * from Item where ID = 3")).Qty);
            Assert.Null(await dapper.QueryFirstOrDefaultAsync<Item>("select * from Item where ID = 99"));
            // Qty > 6 matches ID 2 (7) and ID 3 (8 after the update above), giving 2 rows.
            Assert.Equal(2, (await dapper.QueryAsync<Item>("select * from Item where Qty > @qty", new { qty = 6 })).Count());
            Assert.Equal("two", await dapper.ExecuteScalarAsync<string>("select Name from Item where ID = 2"));
        }

        [Fact]
        public async Task DapperStoredProcedures()
        {
            dapper.Execute("create procedure AddItem @ID int, @Name nvarchar(50) as insert into Item (ID, Name, Qty) values (@ID, @Name, 0)");
            dapper.Execute("create procedure ItemsOver @qty int as select * from Item where Qty > @qty order by ID");
            // AddItem always stores Qty 0, so row 4 never passes ItemsOver with qty 0 below.
            await dapper.ExecuteAsyncByProc("AddItem", new { ID = 4, Name = "four" });
            Assert.Equal("four", dapper.QueryFirst<string>("select Name from Item where ID = 4"));
            // This yields the first column of the first row rather than a count: with qty 6 only
            // row 2 qualifies, so its ID, 2, comes back.
            Assert.Equal(2, dapper.ExecuteScalarByProc<int>("ItemsOver", new { qty = 6 }));
            // With qty 0 rows 1 and 2 match and row 4 (Qty 0) does not; ordering by ID puts "one"
            // first.
            Assert.Equal("one", (await dapper.QueryFirstAsyncByProc<Item>("ItemsOver", new { qty = 0 })).Name);
            Assert.Equal(2, (await dapper.QueryAsyncByProc<Item>("ItemsOver", new { qty = 0 })).Count());
            // The trailing true is passed only with procedure names; the plain SQL calls in
            // DapperTables leave it out.
            Assert.Equal(2, dapper.GetDataSet("ItemsOver", new { qty = 0 }, true).Tables[0].Rows.Count);
            Assert.Single(dapper.GetDataTable("ItemsOver", new { qty = 6 }, true).Rows);
        }

        [Fact]
        public void DapperTransCommitsOrRollsBack()
        {
            // When the delegate returns normally its update is committed, so Qty reads 0
            // afterwards.
            dapper.Trans((conn, tran) => conn.Execute("update Item set Qty = 0 where ID = 1", null, tran));
            Assert.Equal(0, dapper.ExecuteScalar<int>("select Qty from Item where ID = 1"));

            // The delegate deletes every row and then throws. Trans lets the same exception out,
            // since its message is checked, and the delete is undone, so 2 rows remain.
            var ex = Assert.Throws<InvalidOperationException>(() => dapper.Trans((conn, tran) =>
            {
                conn.Execute("delete from Item", null, tran);
                throw new InvalidOperationException("stop");
            }));
            Assert.Equal("stop", ex.Message);
            Assert.Equal(2, dapper.ExecuteScalar<int>("select count(*) from Item"));
        }

        [Fact]
        public void DapperTables()
        {
            var table = dapper.GetTable("select ID, Name from Item where Qty > @qty order by ID", new { qty = 6 });
            Assert.Equal("two", table.Rows.Cast<DataRow>().Single()["Name"]);
            // An empty result still has its columns: names and types come from the query schema,
            // so ID is int.
            var empty = dapper.GetTable("select ID, Name from Item where ID = 99");
            Assert.Equal(new[] { "ID", "Name" }, empty.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(typeof(int), empty.Columns["ID"].DataType);
            Assert.Equal(2, dapper.GetDataTable("select * from Item").Rows.Count);
            Assert.Equal("one", dapper.GetDataSet("select * from Item where ID = @ID", new { ID = 1 }).Tables[0].Rows[0]["Name"]);
            // A null parameter is still bound, so "@Name is null" holds for every row and both
            // rows return.
            Assert.Equal(2, dapper.GetDataTable("select * from Item where @Name is null", new { Name = (string)null }).Rows.Count);
            Assert.Equal(2, dapper.GetDataSet("select * from Item where @Name is null", new { Name = (string)null }).Tables[0].Rows.Count);
        }

        [Fact]
        public void FluentInsert()
        {
            fluent.Insert(new Item { ID = 3, Name = "three", Qty = 3 });
            // Row 4 reads back with a null Qty, so the selector names a property that the insert
            // leaves out.
            fluent.Insert(new Item { ID = 4, Name = "four", Qty = 4 }, x => x.Qty);
            // No ID is set on the object, so the database generates it and the selected ID is
            // returned.
            int first = fluent.Insert<Person, int>(new Person { Name = "Ann", Age = 30 }, x => x.ID);
            int second = fluent.InsertAndReturnLastId<int>("Person", new Dictionary<string, object> { { "Name", "Bob" }, { "Age", 40 } });
            fluent.Insert("Item", new Dictionary<string, object> { { "ID", 5 }, { "Name", "five" } });

            // Rows by ID: 5 and 7 are seeded, 3 comes from the full insert, and 4 and 5 were
            // inserted without Qty.
            Assert.Equal(new int?[] { 5, 7, 3, null, null }, dapper.Query<int?>("select Qty from Item order by ID"));
            Assert.Equal(first + 1, second);
            Assert.Equal("Bob", dapper.QueryFirst<string>("select Name from Person where ID = @second", new { second }));
        }

        [Fact]
        public void FluentUpdate()
        {
            fluent.Update("Item", "ID = 1", new Dictionary<string, object> { { "Name", "uno" } });
            fluent.Update("update Item set Qty = @Qty where ID = @ID", new Dictionary<string, object> { { "Qty", 70 }, { "ID", 2 } });
            // Afterwards Name is "dos" but Qty keeps the 70 set above, so Qty is left out of the
            // update; ID 2 matches the row to change.
            fluent.Update(new Item { ID = 2, Name = "dos", Qty = 0 }, x => x.ID, x => x.Qty);
            Assert.Equal(new[] { "uno", "dos" }, dapper.Query<string>("select Name from Item order by ID"));
            Assert.Equal(70, dapper.ExecuteScalar<int>("select Qty from Item where ID = 2"));
        }

        [Fact]
        public void FluentDelete()
        {
            dapper.Execute("insert into Item (ID, Name, Qty) values (6, 'six', 6), (7, 'seven', 7)");
            fluent.Delete<Item>("Name", "one");
            // Removes rows 6 and 7. The delete above already took row 1 by its Name, which leaves
            // only row 2.
            fluent.Delete<Item>(x => x.ID > 5);
            Assert.Equal(new[] { 2 }, dapper.Query<int>("select ID from Item"));
            fluent.DeleteAll<Item>();
            Assert.Equal(0, dapper.ExecuteScalar<int>("select count(*) from Item"));
        }

        [Fact]
        public void FluentSelect()
        {
            // The lambda captures a local, so translating it must read the variable's value (1).
            // Only row 2 has ID > 1.
            int id = 1;
            Assert.Equal("two", fluent.SelectOne<Item>(x => x.ID > id).Name);
            Assert.Equal(2, fluent.SelectAll<Item>().Count);
            // Only the Name column is loaded, so every Qty stays null.
            var names = fluent.SelectAll<Item>("Name");
            Assert.All(names, i => Assert.Null(i.Qty));
            Assert.Equal("one", fluent.SelectMany<Item>("select * from Item where Qty < @qty", new FluentDbParameter("qty", 6)).Single().Name);
            // An empty column list is rejected with ArgumentNullException rather than treated as
            // "all columns".
            Assert.Throws<ArgumentNullException>(() => fluent.SelectAll<Item>(new string[0]));
        }

        [Fact]
        public void FluentExecute()
        {
            // Values bind by position to @0 and @1.
            fluent.ExecuteNoQuery("update Item set Name = @0 where ID = @1", "first", 1);
            // With no where clause both rows get Qty 1, so the sum is 2.
            fluent.Execute("update Item set Qty = @Qty", new Dictionary<string, object> { { "Qty", 1 } });
            Assert.Equal("first", dapper.ExecuteScalar<string>("select Name from Item where ID = 1"));
            Assert.Equal(2, dapper.ExecuteScalar<int>("select sum(Qty) from Item"));

            // rows is a lazy sequence: each enumeration builds new dictionaries, so the projection
            // that builds failing below cannot change these.
            var rows = new[] { 3, 4 }.Select(i => new Dictionary<string, object> { { "ID", i }, { "Name", "n" + i } });
            fluent.Execute("insert into Item (ID, Name) values (@ID, @Name)", rows);
            Assert.Equal(4, dapper.ExecuteScalar<int>("select count(*) from Item"));
            // IDs become 13 and 14, followed by a row with ID 20 and no Name. The count stays 4
            // after the failure, so the two earlier inserts in the same call are undone too.
            var failing = rows.Select(r => new Dictionary<string, object>(r) { ["ID"] = (int)r["ID"] + 10 }).Append(new Dictionary<string, object> { { "ID", 20 } });
            Assert.ThrowsAny<Exception>(() => fluent.Execute("insert into Item (ID, Name) values (@ID, @Name)", failing));
            Assert.Equal(4, dapper.ExecuteScalar<int>("select count(*) from Item"));
        }

        [Fact]
        public void FluentContextExtensions()
        {
            using (var db = fluent.NewContext())
            {
                // @p0 takes the first extra argument; Qty > 6 matches only row 2. An empty
                // condition counts or tests every row.
                Assert.Equal(1, db.Count("Item", "Qty > @p0", 6));
                Assert.Equal(2, db.Count("Item", ""));
                Assert.True(db.Exists("Item", "Name = @p0", "two"));
                Assert.False(db.Exists("Item", "Name = @p0", "none"));
                Assert.True(db.Exists("Item", ""));
                Assert.Equal(2, db.SelectAll<Item>().Count);
                Assert.Equal(2, db.SelectOne<Item>().Where("Name", "two").Execute().ID);
                // Chained Where calls combine with AND, so ID > 1 and ID < 3 leaves row 2.
                Assert.Equal(2, db.SelectOne<Item>().Where(x => x.ID > 1).Where(x => x.ID < 3).Execute().ID);
                // The two conditions exclude each other, so Execute returns null instead of
                // throwing.
                Assert.Null(db.SelectOne<Item>().Where(x => x.ID > 0).Where(x => x.ID < 1).Execute());
                // The throw comes from Where itself, before Execute: a non-short-circuit & in the
                // expression is not translated.
                Assert.Throws<NotSupportedException>(() => db.SelectOne<Item>().Where(x => x.Qty.HasValue & true));
            }
        }
    }
}
