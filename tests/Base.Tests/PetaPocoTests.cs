/*
 * Checks PetaPoco's object mapping and nested transactions against a SQLite file that each test
 * creates and deletes. The schema comes from the embedded create script at version 3. The three
 * mapped classes cover three cases: explicit columns with one renamed column, an auto-increment
 * key under its own name, and a link table with no key that joins the first two. xUnit builds a
 * new instance of the class for each test, so each test gets a new file, and Dispose closes the
 * database before deleting that file. Add inserts a row with a fixed UTC stamp, which the second
 * test later matches on.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using PetaPoco;
using Xunit;

namespace Base.Tests
{
    /// <summary>
    /// With ExplicitColumns, only properties marked [Column] are mapped, so NotStored is never
    /// written and reads back as null.
    /// </summary>
    [TableName("items"), PrimaryKey("Id", autoIncrement = true), ExplicitColumns]
    public class Item
    {
        [Column] public long? Id { get; set; }
        [Column] public string Name { get; set; }
        [Column(Name = "Note")] public string Comment { get; set; }
        [Column] public bool Done { get; set; }
        [Column] public DayOfWeek Kind { get; set; }
        [Column] public byte[] Data { get; set; }
        [Column] public DateTime Stamp { get; set; }
        public string NotStored { get; set; }
    }

    /// <summary>
    /// Without ExplicitColumns, every public property maps to a column of its own name.
    /// </summary>
    [TableName("segments"), PrimaryKey("SegmentId", AutoIncrement = true)]
    class Segment
    {
        public long SegmentId { get; set; }
        public long Size { get; set; }
    }

    /// <summary>
    /// No primary key is declared; the tests only insert into this table.
    /// </summary>
    [TableName("links")]
    class Link
    {
        public long ItemId { get; set; }
        public long SegmentId { get; set; }
    }

    /// <summary>The rules of the PetaPoco stand-in that the engine and the backup store rest on.</summary>
    public class PetaPocoTests : IDisposable
    {
        /// <summary>
        /// A unique name per instance means no two tests share a database file.
        /// </summary>
        readonly string _path = Path.Combine(Path.GetTempPath(), "base-tests-" + Guid.NewGuid() + ".db");
        readonly Database _db;

        public PetaPocoTests()
        {
            // Builds the schema from the embedded create script at version 3; the null passes no
            // pattern for migration scripts.
            _db = DatabaseTools.InitializeSchema(_path, SQLiteFactory.Instance, 3, typeof(PetaPocoTests).Assembly, "Base.Tests.Sql.create.sql", null);
        }

        public void Dispose()
        {
            // The database is closed first because the open connection still holds the file that
            // the next line deletes.
            _db.Dispose();
            File.Delete(_path);
        }

        Item Add(string name)
        {
            // A fixed UTC stamp lets the second test find the row by its time.
            var item = new Item { Name = name, Stamp = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
            _db.Insert(item);
            return item;
        }

        [Fact]
        public void InsertGivesTheNewIdAndAutoSelectReadsEveryMappedColumnBack()
        {
            var stamp = new DateTime(2021, 6, 7, 8, 9, 10, DateTimeKind.Utc);
            var item = new Item { Name = "a", Comment = "c", Done = true, Kind = DayOfWeek.Friday, Data = new byte[] { 1, 2 }, Stamp = stamp, NotStored = "x" };
            // Insert returns the new key and also writes it into Id, which the next assertion
            // checks.
            var id = (long) _db.Insert(item);
            Assert.Equal(id, item.Id);
            var segment = new Segment { Size = 42 };
            // The same holds for a key property not named Id.
            Assert.Equal((long) _db.Insert(segment), segment.SegmentId);
            Assert.True(segment.SegmentId > 0);
            _db.Insert(new Link { ItemId = id, SegmentId = segment.SegmentId });

            // An empty SQL string lets PetaPoco build the SELECT of every mapped column itself.
            var read = _db.Query<Item>("").Single();
            // Data is joined into "1,2" so the whole row compares in one assertion; the expected
            // DateTimeKind.Utc checks that the stamp's kind survives the round trip.
            Assert.Equal(new object[] { id, "a", "c", true, DayOfWeek.Friday, "1,2", stamp, DateTimeKind.Utc, null },
                new object[] { read.Id, read.Name, read.Comment, read.Done, read.Kind, string.Join(",", read.Data), read.Stamp, read.Stamp.Kind, read.NotStored });
            // A raw join through the links row; @0 is bound to the item's id.
            Assert.Equal(42, _db.Fetch<Segment>("SELECT segments.* FROM links JOIN segments USING (SegmentId) WHERE ItemId = @0", id).Single().Size);
        }

        [Fact]
        public void WhereOrderByUpdateAndDeleteTouchOnlyTheirRows()
        {
            var b = Add("b");
            Add("a1");
            Add("a2");
            // LIKE 'a%' leaves out "b", and the descending order puts "a2" before "a1".
            Assert.Equal(new[] { "a2", "a1" }, _db.Query<Item>(Sql.Builder.Where("Name LIKE @0", "a%").OrderBy("Name DESC")).Select(i => i.Name));
            // Compares Julian days within one second (1/86400 of a day), so the match does not
            // depend on how the stamp text was stored. The two chained Where clauses are joined
            // with AND.
            Assert.Equal("b", _db.SingleOrDefault<Item>(Sql.Builder.Where("abs(julianday(Stamp) - julianday(@0)) < (1.0/86400)", b.Stamp).Where("Name = @0", "b")).Name);
            Assert.Null(_db.SingleOrDefault<Item>(Sql.Builder.Where("Name = @0", "none")));
            // Two rows match 'a%', so SingleOrDefault throws instead of picking one.
            Assert.Throws<InvalidOperationException>(() => _db.SingleOrDefault<Item>(Sql.Builder.Where("Name LIKE @0", "a%")));

            b.Name = "b2";
            // Update finds the row by its Id key and returns the number of rows changed.
            Assert.Equal(1, _db.Update(b));
            // One delete uses a where clause and the next deletes a fetched object by its key;
            // each removes exactly one row.
            Assert.Equal(1, _db.Delete<Item>(Sql.Builder.Where("Name = @0", "a1")));
            Assert.Equal(1, _db.Delete(_db.SingleOrDefault<Item>(Sql.Builder.Where("Name = @0", "a2"))));
            Assert.Equal(new[] { "b2" }, _db.Query<Item>("").Select(i => i.Name));
        }

        /// <summary>
        /// Rows remain only when both levels complete. If either level does not, both inserts are
        /// rolled back, even the one whose level completed.
        /// </summary>
        [Theory]
        [InlineData(true, true, 2)]
        [InlineData(false, true, 0)]
        [InlineData(true, false, 0)]
        public void NestedTransactionCommitsOnlyWhenEveryLevelCompletes(bool innerCompletes, bool outerCompletes, int expectedRows)
        {
            using (var outer = _db.GetTransaction())
            {
                Add("outer");
                using (var inner = _db.GetTransaction())
                {
                    Add("inner");
                    if (innerCompletes) inner.Complete();
                }
                if (outerCompletes) outer.Complete();
            }
            // Counted after the outer scope has been disposed, so the count shows the final
            // outcome.
            Assert.Equal(expectedRows, _db.ExecuteScalar<int>("SELECT COUNT(*) FROM items"));
        }
    }
}
