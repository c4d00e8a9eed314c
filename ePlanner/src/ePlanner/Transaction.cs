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
                finally
                {
                    // The transaction is cleared even when Commit throws, so a new transaction can
                    // be started; the failure still reaches the caller.
                    _database._transaction.Dispose();
                    _database._transaction = null;
                }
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
        /// Disposing rolls back what was not committed, so a using block that ends in an exception
        /// keeps none of its work.
        /// </summary>
        public void Dispose()
        {
            Rollback();
        }
        #endregion
    }
}
