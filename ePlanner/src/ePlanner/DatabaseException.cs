using System;

namespace ePlanner
{
    public class DatabaseException : Exception
    {
        public DatabaseException(string message)
            : base(message)
        {
        }

        public DatabaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Raised by Database when its connection opens, closes, is lost or is restored.
    /// </summary>
    public delegate void ConnectionStateChangedEventHandler(object sender, ConnectionStateEventType stateEventType);

    public enum ConnectionStateEventType
    {
        Open,
        Closed,
        Lost,
        Restore
    }
}
