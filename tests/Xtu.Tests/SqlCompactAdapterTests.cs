using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaRex.Common.Database;
using Xunit;

namespace Xtu.Tests
{
    public class SqlCompactAdapterTests
    {
        public class Row
        {
            public string Name { get; set; }
            public int Order { get; set; }
            public uint ControlId { get; set; }
            public bool ReadOnly { get; set; }
            public Guid Id { get; set; }
            public DateTime Modified { get; set; }
            public decimal Value { get; set; }
            public List<string> Settings { get; } = new List<string>();
        }

        static string NewPath()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Profiles.sdf");
        }

        [Fact]
        public void RowsPersistAcrossAdaptersOnOneFile()
        {
            string path = NewPath();
            var row = new Row { Name = "a", Order = -3, ControlId = uint.MaxValue, ReadOnly = true, Id = Guid.NewGuid(), Modified = new DateTime(1753, 1, 1), Value = 1.125M };
            using (var db = new SqlCompactAdapter(path, true))
            {
                db.Insert(row, "Store");
                db.Insert<Row>(new List<Row> { new Row { Name = null } }, "Store");
            }

            using (var db = new SqlCompactAdapter(path, false))
            {
                List<Row> rows = db.Retrieve<Row>("Store");
                Assert.Equal(2, rows.Count);
                Row back = rows[0];
                Assert.Equal(new object[] { "a", -3, uint.MaxValue, true, row.Id, row.Modified, 1.125M }, new object[] { back.Name, back.Order, back.ControlId, back.ReadOnly, back.Id, back.Modified, back.Value });
                Assert.Null(rows[1].Name);
                db.ClearTable<Row>("Store");
                Assert.Empty(db.Retrieve<Row>("Store"));
            }
        }

        [Fact]
        public void SelectDeleteAndUpdateMatchOnColumns()
        {
            Guid profile = Guid.NewGuid();
            using (var db = new SqlCompactAdapter(NewPath(), true))
            {
                db.Insert<Row>(new[] { new Row { Name = "x", Id = profile, Order = 1 }, new Row { Name = "y", Id = profile, Order = 2 }, new Row { Name = "x", Id = Guid.NewGuid(), Order = 3 } }, "S");

                Assert.Equal(2, db.Select<Row>("S", new[] { "Id" }, profile).Count);
                Assert.Equal(1, db.Select<Row>("S", new[] { "Id", "Name" }, profile, "x").Single().Order);

                db.Update(new List<Row> { new Row { Name = "z", Id = profile, Order = 9 } }, "S", "Id");
                Assert.Equal(new[] { 3, 9, 9 }, db.Retrieve<Row>("S").Select(r => r.Order).OrderBy(o => o));

                db.Delete<Row>("S", "Id", profile);
                Assert.Equal("x", db.Retrieve<Row>("S").Single().Name);
            }
        }
    }
}
