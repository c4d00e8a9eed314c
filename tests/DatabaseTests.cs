/*
 * Exercises Database and Transaction end to end. A static constructor makes sure the TestItem
 * table exists before any test runs. Each test then opens its own Database and writes rows under a
 * fresh GUID name, so counts filtered by that name ignore rows left by other tests or runs. The
 * checks cover the typed selects, what Insert and Update return, recovery after failing
 * statements, transaction rollback, commit and dispose, connection events, server time, and the
 * static conversion helpers.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Xunit;

namespace ePlanner.Tests
{
    /// <summary>
    /// Database and Transaction against the SQL Server stand-in, on a table of their own.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// Runs once, before the first use of the class, so every test can assume TestItem is
        /// there; it uses a Database of its own that it disposes at once.
        /// </summary>
        static DatabaseTests()
        {
            using (var db = new Database())
            {
                db.Update("CREATE TABLE IF NOT EXISTS TestItem (ID int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(50), Amount float, Created datetime)");
            }
        }

        private static string UniqueName()
        {
            // The "N" format gives 32 hex digits without hyphens, which fits the nvarchar(50) Name
            // column.
            return Guid.NewGuid().ToString("N");
        }

        private static int CountRows(Database db, string name)
        {
            // COUNT(*) always yields one row, so SelectInt's nullable result has a value here and
            // .Value cannot throw.
            return db.SelectInt("SELECT COUNT(*) FROM TestItem WHERE Name = @Name", new[] { new SqlParameter("Name", name) }).Value;
        }

        [Fact]
        public void Select_and_the_typed_selects_read_rows_and_give_null_for_none()
        {
            var name = UniqueName();
            var created = new DateTime(2026, 12, 14, 6, 30, 15);
            using (var db = new Database())
            {
                // The single-row insert is expected to report 1.
                Assert.Equal(1, db.Insert("INSERT INTO TestItem (Name, Amount, Created) VALUES (@Name, @Amount, @Created)",
                    new[] { new SqlParameter("Name", name), new SqlParameter("Amount", 2.5), new SqlParameter("Created", created) }));

                var rows = db.Select("SELECT * FROM TestItem WHERE Name = @Name", new[] { new SqlParameter("Name", name) });
                Assert.Equal(1, rows.Rows.Count);
                // The float column comes back as a boxed double, so it compares equal to the
                // literal 2.5.
                Assert.Equal(2.5, rows.Rows[0]["Amount"]);
                Assert.Equal(created, rows.Rows[0]["Created"]);

                // Each call builds a new parameter array, because a SqlParameter already added to
                // one command's collection cannot be added to another's.
                var byName = new Func<SqlParameter[]>(() => new[] { new SqlParameter("Name", name) });
                Assert.Equal(2.5, db.SelectFloat("SELECT Amount FROM TestItem WHERE Name = @Name", byName()));
                // SelectInt is given the float 2.5 and is expected to return 2, so the conversion
                // drops the fraction here (truncation and round-half-to-even both give 2).
                Assert.Equal(2, db.SelectInt("SELECT Amount FROM TestItem WHERE Name = @Name", byName()));
                Assert.Equal(name, db.SelectString("SELECT Name FROM TestItem WHERE Name = @Name", byName()));
                Assert.Equal(created, db.SelectDateTime("SELECT Created FROM TestItem WHERE Name = @Name", byName()));

                // A query that matches no row gives null from each typed select, not an exception
                // or a default value.
                Assert.Null(db.SelectInt("SELECT ID FROM TestItem WHERE Name = 'none'"));
                Assert.Null(db.SelectFloat("SELECT Amount FROM TestItem WHERE Name = 'none'"));
                Assert.Null(db.SelectString("SELECT Name FROM TestItem WHERE Name = 'none'"));
                Assert.Null(db.SelectDateTime("SELECT Created FROM TestItem WHERE Name = 'none'"));
            }
        }

        [Fact]
        public void Update_gives_the_rows_changed()
        {
            var name = UniqueName();
            using (var db = new Database())
            {
                db.Insert("INSERT INTO TestItem (Name) VALUES (@Name)", new[] { new SqlParameter("Name", name) });
                db.Insert("INSERT INTO TestItem (Name) VALUES (@Name)", new[] { new SqlParameter("Name", name) });
                // Two rows were inserted under this name, so the update reports 2 changed rows.
                Assert.Equal(2, db.Update("UPDATE TestItem SET Amount = 1 WHERE Name = @Name", new[] { new SqlParameter("Name", name) }));
                // No match gives 0, not null.
                Assert.Equal(0, db.Update("UPDATE TestItem SET Amount = 1 WHERE Name = 'none'"));
            }
        }

        [Fact]
        public void A_bad_statement_throws_and_the_database_goes_on_working()
        {
            using (var db = new Database())
            {
                Assert.ThrowsAny<SqlException>(() => db.Select("SELECT * FROM NoSuchTable"));
                // The message text comes from the server's error for an unknown procedure.
                Assert.Contains("Could not find stored procedure", Assert.ThrowsAny<SqlException>(() => db.ExecuteProcedure("NoSuchProcedure")).Message);
                // After both failures the same Database still answers, so a failed command does
                // not leave it unusable.
                Assert.Equal(1, db.SelectInt("SELECT 1"));
            }
        }

        [Fact]
        public void Transactions_roll_back_commit_and_roll_back_on_dispose()
        {
            var name = UniqueName();
            var insert = "INSERT INTO TestItem (Name) VALUES (@Name)";
            using (var db = new Database())
            {
                // While this transaction is open, the second Transaction on the same db is refused
                // with DatabaseException, so transactions do not nest.
                var rolledBack = new Transaction(db);
                db.Insert(insert, new[] { new SqlParameter("Name", name) });
                Assert.Throws<DatabaseException>(() => new Transaction(db));
                rolledBack.Rollback();
                Assert.Equal(0, CountRows(db, name));

                var committed = new Transaction(db);
                db.Insert(insert, new[] { new SqlParameter("Name", name) });
                committed.Commit();
                Assert.Equal(1, CountRows(db, name));

                Assert.Throws<InvalidOperationException>(new Action(() =>
                {
                    // Leaving the using block through the exception disposes the uncommitted
                    // transaction, which rolls the insert back; the count stays at 1.
                    using (new Transaction(db))
                    {
                        db.Insert(insert, new[] { new SqlParameter("Name", name) });
                        throw new InvalidOperationException();
                    }
                }));
                Assert.Equal(1, CountRows(db, name));

                var lost = new Transaction(db);
                db.Insert(insert, new[] { new SqlParameter("Name", name) });
                // Disconnecting under an open transaction loses it: Commit then throws, a new
                // Transaction can start and commit, and the lost insert never appears, so the
                // count is still 1.
                db.Disconnect();
                Assert.ThrowsAny<Exception>(() => lost.Commit());
                new Transaction(db).Commit();
                Assert.Equal(1, CountRows(db, name));
            }
        }

        [Fact]
        public void Connection_state_is_reported_and_tested()
        {
            var events = new List<ConnectionStateEventType>();
            using (var db = new Database())
            {
                // Events are appended in the order raised; the joined enum names show one Open
                // from Connect and one Closed from Disconnect.
                db.ConnectionStateChanged += (sender, state) => events.Add(state);
                Assert.True(db.Connect());
                db.Disconnect();
            }
            Assert.Equal("Open Closed", String.Join(" ", events));

            string error;
            Assert.True(Database.TestConnection(out error));
            Assert.Null(error);

            using (var db = new Database())
            {
                // Port 1 on the loopback address with a 2-second timeout makes the connection fail
                // quickly.
                db.ConnectionString = "Data Source=127.0.0.1,1;User ID=x;Password=x;Encrypt=false;Connect Timeout=2";
                Exception connectError;
                // The out overload reports failure as false plus the exception; the parameterless
                // Connect throws DatabaseException instead.
                Assert.False(db.Connect(out connectError));
                Assert.NotNull(connectError);
                Assert.Throws<DatabaseException>(() => db.Connect());
            }
        }

        [Fact]
        public void Now_comes_from_the_server_clock()
        {
            using (var db = new Database())
            {
                // The server time is read first, so GetNowTime, taken afterwards from the server
                // clock, must be equal or later and within 5 seconds.
                var server = db.SelectDateTime("SELECT getdate()").Value;
                Assert.InRange(Database.GetNowTime() - server, TimeSpan.Zero, TimeSpan.FromSeconds(5));
            }
        }

        [Fact]
        public void Conversions_treat_null_alike_and_keep_their_rules()
        {
            // Only the empty string becomes DBNull; a string of whitespace is passed through
            // unchanged.
            Assert.Equal(DBNull.Value, Database.ConvertValueToDB(""));
            Assert.Equal(" ", Database.ConvertValueToDB(" "));
            // The second argument is the value returned for DBNull.
            Assert.Equal(7, Database.ConvertToInt(DBNull.Value, 7));
            Assert.Equal(2.5, Database.ConvertToFloat("2.5"));
            Assert.Equal(1.5M, Database.ConvertToDecimal(1.5));
            Assert.Equal("abc", Database.ConvertToStr(new byte[] { 97, 98, 99 }));
            // Byte arrays are turned into text; an empty array gives the supplied default instead.
            Assert.Equal("none", Database.ConvertToStr(new byte[0], "none"));
            // Surrounding spaces are ignored for " y ", yet "TRUE" is false, so only the tokens
            // ConvertToBool accepts count as true.
            Assert.True(Database.ConvertToBool(" y "));
            Assert.False(Database.ConvertToBool("TRUE"));
            Assert.Null(Database.ConvertToByteArray("abc"));
            Assert.Null(Database.ConvertToNullableDateTime(null));
            // DBNull gives DateTime.MinValue for the non-nullable conversion, where the nullable
            // one gives null.
            Assert.Equal(DateTime.MinValue, Database.ConvertToDateTime(DBNull.Value));
            Assert.True(Database.IsNull(DBNull.Value));
        }
    }
}
