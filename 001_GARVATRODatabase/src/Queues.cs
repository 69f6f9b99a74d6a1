/*
 * Defines units of database work that each carry an operation kind, an optional SQLite transaction
 * and a transaction-wanted flag, plus one concrete unit that runs a raw SQL text. Subclasses
 * implement insert, update, delete and execute against a shared DB object. The query variant
 * implements only execute: it holds the DB's connection mutex while it builds and runs a non-query
 * command, enlisting that command in the assigned transaction when one is set.
 */
namespace GARVATRO.Database
{
    public abstract class QueueObject
    {
        public enum QueueOperation
        {
            qoNone,
            qoInsert,
            qoUpdate,
            qoDelete,
            qoQuery
        };

        private System.Data.SQLite.SQLiteTransaction tx;
        private QueueObject.QueueOperation operation;
        /// <summary>
        /// Both constructors set this to true; the class only stores it.
        /// </summary>
        private bool wantTX;

        protected DB em;

        public abstract void update();
        public abstract void deleteObject();
        public abstract void insert();
        public abstract void execute();

        /// <summary>
        /// Binds to the DB singleton; the other constructor takes an explicit DB.
        /// </summary>
        public QueueObject()
        {
            em = DB.Instance;
            wantTX = true;
            tx = null;
            this.operation = QueueObject.QueueOperation.qoNone;
        }

        public QueueObject(DB database)
        {
            em = database;
            wantTX = true;
            tx = null;
            this.operation = QueueObject.QueueOperation.qoNone;
        }

        public System.Data.SQLite.SQLiteTransaction Transaction
        {
            get { return tx; }
            set { tx = value; }
        }

        public QueueObject.QueueOperation Operation
        {
            get { return operation; }
            set { operation = value; }
        }

        public bool WantTX
        {
            get{return wantTX;}
            set{wantTX=value;}
        }

    }

    class QueryQueueObject : QueueObject
    {
        private string _query;

        public QueryQueueObject(string query)
        {
            this._query = query;
            Operation = QueueOperation.qoQuery;
        }

        public override void update()
        {
        }

        public override void deleteObject()
        {
        }
        
        public override void insert()
        {
        }

        public override void execute()
        {
            try
            {
                // Serializes use of the shared connection; the finally block releases the mutex
                // even when the command throws.
                em.ConnectionMutex.WaitOne();
                using System.Data.SQLite.SQLiteCommand cmd = em.Connection.CreateCommand();
                // With no transaction assigned, the command runs outside any explicit transaction.
                if (Transaction !=  null)
                {
                    cmd.Transaction = Transaction;
                }
                cmd.CommandText = _query;
                cmd.ExecuteNonQuery();
            }
            finally
            {
                em.ConnectionMutex.ReleaseMutex();
            }
        }
    }
}
