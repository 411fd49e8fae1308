/*
 * Wraps one SQLite connection and guards every command with a Mutex. Each query waits for the
 * mutex, runs, and releases it. Readers are copied into a DataTable, so the lock is not held while
 * the caller reads. Transactions nest through a counter. BeginTransaction keeps the mutex until
 * the matching EndTransaction, and only the outermost pair sends BEGIN and COMMIT or ROLLBACK.
 * Because a Mutex can be re-entered by the thread that owns it, queries inside a transaction on
 * that thread proceed, while other threads wait.
 */
using System;
using System.Data;
using System.Threading;
using System.Data.SQLite;
using Valrania.XMLPrinter.Lib.Custom;

namespace Valrania.XMLPrinter.Lib.Utils
{
	public class SQLiteDB : IDisposable
	{
		private SQLiteConnection connection;
		private Mutex mutex;
		private int transactions;

		public SQLiteDB()
		{
			// Uses an in-memory database with an unnamed mutex that is private to this instance.
			// Queries are logged by default.
			connection = new SQLiteConnection("Data Source=:memory:;");
			connection.Open();
			mutex = new Mutex();
			LogQueries = true;
			LogLocks = false;
		}

		public SQLiteDB(string filename, string mutexName)
		{
			connection = new SQLiteConnection("Data Source=" + filename + ";");
			connection.Open();
			// A named mutex is shared by every instance and process that uses the same name, so
			// they all take turns on the file.
			mutex = new Mutex(false, mutexName);
			LogQueries = false;
			LogLocks = false;
		}

		public bool LogQueries { get; set; }
		
		public bool LogLocks { get; set; }

		protected object ExecuteScalar(string query)
		{
			try
			{
				bool waited = false;
				// WaitOne(0) tries the lock without blocking. Only after that fails is "waited"
				// set, so "Released" is logged only after contention.
				if (!mutex.WaitOne(0))
				{
					waited = true;
					if (LogLocks) Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": Waiting");
					mutex.WaitOne();
				}
				if (LogQueries) Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": " + query);
				try
				{
					using (SQLiteCommand command = new SQLiteCommand(query, connection))
					{
						return command.ExecuteScalar();
					}
				}
				finally
				{
					// Releases the one hold taken above, even when the command throws.
					mutex.ReleaseMutex();
					if (waited && LogLocks) Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": Released");
				}
			}
			catch (AbandonedMutexException)
			{
				Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": Abandoned mutex!");
				mutex.ReleaseMutex();
				return ExecuteScalar(query);
			}
		}

		protected int ExecuteNonQuery(string query)
		{
			try
			{
				bool waited = false;
				if (!mutex.WaitOne(0))
				{
					waited = true;
					if (LogLocks) Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": Waiting");
					mutex.WaitOne();
				}
				if (LogQueries) Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": " + query);
				try
				{
					using (SQLiteCommand command = new SQLiteCommand(query, connection))
					{
						return command.ExecuteNonQuery();
					}
				}
				finally
				{
					mutex.ReleaseMutex();
					if (waited && LogLocks) Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": Released");
				}
			}
			catch (AbandonedMutexException)
			{
				Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": Abandoned mutex!");
				mutex.ReleaseMutex();
				return ExecuteNonQuery(query);
			}
		}

		protected IDataReader ExecuteReader(string query)
		{
			try
			{
				bool waited = false;
				if (!mutex.WaitOne(0))
				{
					waited = true;
					if (LogLocks) Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": Waiting");
					mutex.WaitOne();
				}
				if (LogQueries) Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": " + query);
				try 
				{
					using (SQLiteCommand command = new SQLiteCommand(query, connection))
					{
						using(SQLiteDataReader reader = command.ExecuteReader())
						{
							// Loading the entire result before returning lets the command, the
							// reader and the mutex all be released. The caller reads the in-memory
							// copy.
							DataTable table = new DataTable();
							table.Load(reader);
							return new DataTableReader(table);
						}
					}
				}
				finally
				{
					mutex.ReleaseMutex();
					if (waited && LogLocks) Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": Released");
				}
			}
			catch (AbandonedMutexException)
			{
				Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": Abandoned mutex!");
				mutex.ReleaseMutex();
				return ExecuteReader(query);
			}
		}

		public void BeginTransaction()
		{
			try
			{
				if (LogLocks) Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": TWaiting");
				// This hold is kept until EndTransaction. The nested ExecuteNonQuery waits again
				// on the same thread and releases only its own hold.
				mutex.WaitOne();
				// For Begin, Begin, End, End the counter goes 1, 2, 1, 0, and only the first and
				// last calls reach the database.
				if (transactions == 0)
				{
					ExecuteNonQuery("BEGIN TRANSACTION");
				}
				transactions++;
			}
			catch (AbandonedMutexException)
			{
				Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": Abandoned mutex!");
				mutex.ReleaseMutex();
				BeginTransaction();
			}
		}

		public void EndTransaction(bool commit)
		{
			try
			{
				// Each EndTransaction pairs with a BeginTransaction on the same thread, because it
				// releases the hold that call took.
				if (transactions == 0)
					throw new InvalidOperationException("Transaction not started.");
				transactions--;
				if (transactions == 0)
				{
					// Only the outermost commit flag counts. An inner End(false) followed by an
					// outer End(true) commits everything.
					ExecuteNonQuery(commit ? "COMMIT" : "ROLLBACK");
				}
			}
			finally
			{
				mutex.ReleaseMutex();
				if (LogLocks) Console.WriteLine("SQL" + Thread.CurrentThread.ManagedThreadId + ": TReleased");
			}
		}

		public virtual void Close()
		{
			// Setting the connection to null makes repeated Close calls do nothing. The mutex
			// stays open until Dispose.
			if (connection != null)
			{
				connection.Close();
				connection = null;
			}
		}

		protected string q(string str)
		{
			// Makes a quoted SQL literal by doubling single quotes, so it's becomes 'it''s'.
			return "'" + str.Replace("'", "''") + "'";
		}

		public void Dispose()
		{
			Close();
			mutex.Close();
		}

		public override string ToString() {
			return "SQLiteDB:" + connection.ConnectionString;
		}
	}
}
