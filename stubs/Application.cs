// Stand-in for the maker's runtime (not served by any registry here): the procedure base class, the
// context with its data stores and messages, and the utilities that src/ImportarCertificados3.cs calls.
namespace GeneXus.Procedure
{
	using GeneXus.Application;

	public abstract class GXProcedure
	{
		protected IGxContext context;
		protected bool IsMain;

		public abstract void initialize( );

		public abstract void cleanup( );

		// A hosted procedure must not end the process that calls it: nothing to do here.
		protected void exitApplication( )
		{
		}
	}
}

namespace GeneXus.Application
{
	using System.Collections.Generic;
	using GeneXus.Data;
	using GeneXus.Data.NTier.ADO;

	public interface IGxContext
	{
		short Gx_err { get; set; }
		IGxDataStore GetDataStore( string name );
		void SetDefaultTheme( string theme );
		void SetSubmitInitialConfig( IGxContext context );
		string GetMessage( string id, string language );
		void CommitDataStores( string name );
		void CloseConnections( );
	}

	public class GxContext : IGxContext
	{
		static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
		{
			{ "GXM_noupdate", "El registro no fue actualizado" }
		};
		readonly Dictionary<string, GxDataStore> dataStores = new Dictionary<string, GxDataStore>();
		string theme;

		public short Gx_err { get; set; }

		internal GxDataStore Store( string name )
		{
			GxDataStore store;
			if ( !dataStores.TryGetValue(name, out store) )
				dataStores[name] = store = new GxDataStore();
			return store;
		}

		public IGxDataStore GetDataStore( string name ) { return Store(name); }

		public void SetDefaultTheme( string theme ) { this.theme = theme; }

		// Takes the caller's theme and connection strings, so a submitted run works on the caller's data.
		public void SetSubmitInitialConfig( IGxContext context )
		{
			GxContext caller = (GxContext)context;
			theme = caller.theme;
			foreach ( KeyValuePair<string, GxDataStore> store in caller.dataStores )
				Store(store.Key).ConnectionString = store.Value.ConnectionString;
		}

		public string GetMessage( string id, string language )
		{
			string text;
			return Messages.TryGetValue(id, out text) ? text : id;
		}

		public void CommitDataStores( string name )
		{
			foreach ( GxDataStore store in dataStores.Values )
				store.Commit();
		}

		public void CloseConnections( )
		{
			foreach ( GxDataStore store in dataStores.Values )
				store.Close();
		}
	}
}

namespace GeneXus.Utils
{
	using System;

	public static class GXUtil
	{
		public static void SaveToEventLog( string source, Exception e ) { Console.Error.WriteLine(source + ": " + e); }
	}

	public static class StringUtil
	{
		public static string RTrim( string text ) { return text.TrimEnd(' '); }
	}
}
