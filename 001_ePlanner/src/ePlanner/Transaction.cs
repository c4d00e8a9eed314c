using System;
using System.Data;

namespace ePlanner
{
    public class Transaction : IDisposable
    {
        #region Attributes
        private Database _database = null;
        #endregion
        #region Constructor
        /// <summary>
        /// Only one transaction per Database at a time; a second one throws. It opens the
        /// connection if needed, and every command issued through the Database joins it while it is
        /// open.
        /// </summary>
        public Transaction(Database database)
        {
            _database = database;
            if (_database._transaction != null)
            {
                throw new DatabaseException("Transaction error");
            }
            if (_database.Connection == null)
            {
                _database.Connect();
            }
            _database._transaction = _database.Connection.BeginTransaction(IsolationLevel.ReadCommitted);
        }
        #endregion
        #region Functions
        public void Commit()
        {
            if (_database._transaction != null)
            {
                try
                {
                    _database._transaction.Commit();
                }
                catch { }

                // The transaction is cleared even when Commit throws, so a failed commit is not
                // reported to the caller and a new transaction can be started.
                _database._transaction.Dispose();
                _database._transaction = null;
            }
        }
        public void Rollback()
        {
            if (_database._transaction != null)
            {
                try
                {
                    _database._transaction.Rollback();
                }
                catch { }

                _database._transaction.Dispose();
                _database._transaction = null;
            }
        }
        #endregion
        #region IDisposable Members
        /// <summary>
        /// Disposing commits rather than rolls back, so a using block without an explicit Rollback
        /// keeps its work even after an exception.
        /// </summary>
        public void Dispose()
        {
            Commit();
        }
        #endregion
    }
}
