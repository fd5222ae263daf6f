// Stand-in for the maker's data layer (not served by any registry here): data stores, cursors and the
// provider that runs a procedure's SQL Server statements on SQLite through Microsoft.Data.Sqlite.
namespace GeneXus.Data
{
	using System.Configuration;
	using GeneXus.Application;

	public interface IGxDataStore
	{
		SmartCacheProvider SmartCacheProvider { get; }
	}

	public class SmartCacheProvider
	{
		// No query results are cached here, so there is nothing to invalidate.
		public void SetUpdated( string table )
		{
		}
	}

	public static class DataStoreUtil
	{
		// Each appSettings key of the configuration file names a data store; its value is the connection string.
		public static void LoadDataStores( IGxContext context )
		{
			foreach ( string name in ConfigurationManager.AppSettings )
				((GxContext)context).Store(name).ConnectionString = ConfigurationManager.AppSettings[name];
		}
	}
}

namespace GeneXus.Data.NTier
{
	using System;
	using System.Data;
	using GeneXus.Application;
	using GeneXus.Data.NTier.ADO;
	using Microsoft.Data.Sqlite;

	public enum GxErrorMask { GX_NOMASK, GX_MASKLOOPLOCK }

	public enum GxCacheFrequency { OFF }

	public interface IFieldGetter
	{
		short getShort( int column );
		long getLong( int column );
		string getVarchar( int column );
		string getBLOBFile( int column, string extension, string name );
	}

	public interface IFieldSetter
	{
		void SetParameter( int position, long value );
		void SetParameter( int position, short value );
		void SetParameter( int position, string value );
		void SetParameterDatetime( int position, DateTime value );
		void setNull( int position, SqlDbType type );
	}

	public interface IDataStoreHelper
	{
		ICursor[] getCursors( );
		void getResults( int cursor, IFieldGetter rslt, Object[] buf );
		void setParameters( int cursor, IFieldSetter stmt, Object[] parms );
	}

	public abstract class DataStoreHelperBase
	{
	}

	public class CursorDef
	{
		internal readonly string Statement;
		internal readonly Object[] Parameters;

		public CursorDef( string name, string statement, bool option1, GxErrorMask errorMask, bool option2, IDataStoreHelper helper,
			Object[] parameters, int rows, GxCacheFrequency cache, bool option3, bool option4 ) : this(name, statement, errorMask, parameters)
		{
		}

		public CursorDef( string name, string statement, GxErrorMask errorMask, Object[] parameters )
		{
			Statement = statement;
			Parameters = parameters;
		}
	}

	public interface ICursor
	{
	}

	public abstract class Cursor : ICursor
	{
		internal readonly CursorDef Def;
		protected Cursor( CursorDef def ) { Def = def; }
	}

	// Reads the first row of a select.
	public class ForEachCursor : Cursor
	{
		public ForEachCursor( CursorDef def ) : base(def) { }
	}

	// Runs an insert, update or delete.
	public class UpdateCursor : Cursor
	{
		public UpdateCursor( CursorDef def ) : base(def) { }
	}

	public interface IDataStoreProvider
	{
		void execute( int cursor, Object[] parms );
		short getStatus( int cursor );
		void close( int cursor );
	}

	// Runs the helper's cursors on the context's "Default" data store.
	public class DataStoreProvider : IDataStoreProvider
	{
		const int SQLITE_CONSTRAINT_PRIMARYKEY = 1555, SQLITE_CONSTRAINT_UNIQUE = 2067;
		readonly IGxContext context;
		readonly IDataStoreHelper helper;
		readonly ICursor[] cursors;
		readonly Object[][] buffers;
		readonly short[] status;

		public DataStoreProvider( IGxContext context, IDataStoreHelper helper, Object[][] buffers )
		{
			this.context = context;
			this.helper = helper;
			this.buffers = buffers;
			cursors = helper.getCursors();
			status = new short[cursors.Length];
		}

		// Status: 101 when a select finds no row, 1 when a statement breaks the table's key, else 0.
		public void execute( int cursor, Object[] parms )
		{
			CursorDef def = ((Cursor)cursors[cursor]).Def;
			using ( GxCommand command = ((GxDataStore)context.GetDataStore("Default")).Command(def.Statement, def.Parameters) )
			{
				helper.setParameters(cursor, command, parms);
				if ( cursors[cursor] is ForEachCursor )
				{
					using ( command.Reader = command.Command.ExecuteReader() )
					{
						status[cursor] = 101;
						if ( command.Reader.Read() )
						{
							helper.getResults(cursor, command, buffers[cursor]);
							status[cursor] = 0;
						}
					}
				}
				else
				{
					try
					{
						command.Command.ExecuteNonQuery();
						status[cursor] = 0;
					}
					catch ( SqliteException e ) when ( e.SqliteExtendedErrorCode == SQLITE_CONSTRAINT_PRIMARYKEY || e.SqliteExtendedErrorCode == SQLITE_CONSTRAINT_UNIQUE )
					{
						status[cursor] = 1;
					}
				}
			}
		}

		public short getStatus( int cursor ) { return status[cursor]; }

		// Each statement is finished within execute: nothing stays open.
		public void close( int cursor )
		{
		}
	}
}

namespace GeneXus.Data.NTier.ADO
{
	using System;
	using System.Data;
	using System.IO;
	using Microsoft.Data.Sqlite;

	// One SQLite connection, opened on first use, with a transaction begun on its first statement.
	public class GxDataStore : IGxDataStore
	{
		SqliteConnection connection;
		SqliteTransaction transaction;

		public string ConnectionString { get; set; }

		public SmartCacheProvider SmartCacheProvider { get; } = new SmartCacheProvider();

		// SQL Server's lock hint has no SQLite form (the transaction locks the database) and convert becomes CAST.
		internal GxCommand Command( string statement, Object[] parameters )
		{
			if ( connection == null )
			{
				connection = new SqliteConnection(ConnectionString);
				connection.Open();
			}
			if ( transaction == null )
				transaction = connection.BeginTransaction();
			string sql = statement.Replace(" WITH (UPDLOCK)", "").Replace("convert(int, 0)", "CAST(0 AS INTEGER)");
			return new GxCommand(new SqliteCommand(sql, connection, transaction), parameters);
		}

		internal void Commit( )
		{
			transaction?.Commit();
			transaction = null;
		}

		internal void Close( )
		{
			connection?.Dispose();
			connection = null;
			transaction = null;
		}
	}

	// Binds a cursor's parameters by position (the n-th name of its CursorDef) and reads its row by column.
	public class GxCommand : IFieldSetter, IFieldGetter, IDisposable
	{
		internal readonly SqliteCommand Command;
		internal SqliteDataReader Reader;
		readonly Object[] parameters;

		internal GxCommand( SqliteCommand command, Object[] parameters )
		{
			Command = command;
			this.parameters = parameters;
		}

		void Set( int position, object value ) { Command.Parameters.AddWithValue((string)((Object[])parameters[position - 1])[0], value); }

		public void SetParameter( int position, long value ) { Set(position, value); }
		public void SetParameter( int position, short value ) { Set(position, value); }
		public void SetParameter( int position, string value ) { Set(position, value); }
		public void SetParameterDatetime( int position, DateTime value ) { Set(position, value); }
		public void setNull( int position, SqlDbType type ) { Set(position, DBNull.Value); }

		public short getShort( int column ) { return Reader.GetInt16(column - 1); }
		public long getLong( int column ) { return Reader.GetInt64(column - 1); }
		public string getVarchar( int column ) { return Reader.GetString(column - 1); }

		// Writes the blob to a new temporary file with the given extension and returns its path.
		public string getBLOBFile( int column, string extension, string name )
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + extension);
			File.WriteAllBytes(path, (byte[])Reader.GetValue(column - 1));
			return path;
		}

		public void Dispose( ) { Command.Dispose(); }
	}
}
