/*
 * Imports a company's stored certificate file into the local machine's personal certificate store
 * and records it in the database. The execute, executeUdp and executeSubmit methods copy the
 * inputs into fields, call initialize to build the cursor provider, then run executePrivate.
 * executePrivate reads the ArchivoCertificado row for the company and file id and opens its file
 * with the given password. It then adds the certificate to the store, writes the outcome back to
 * that row and, when a thumbprint was read, inserts a CertificadosElectronicos row. cleanup then
 * commits through the context, and importarcertificados3__default holds the three SQL statements
 * with their parameter and result mapping.
 */
namespace GeneXus.Programs {
	using System;
	using System.Data;
   using System.Security.Cryptography.X509Certificates;
using GeneXus.Data;
using GeneXus.Data.NTier;
using GeneXus.Data.NTier.ADO;
using GeneXus.Procedure;
using GeneXus.Application;
using GeneXus.Utils;
	/// <summary>
	/// Fields carry the inputs and outputs (AV fields), row values (A fields) and cursor receive
	/// buffers (P00BW2 arrays) between the steps of executePrivate; each execute method resets the
	/// outputs and calls initialize before running.
	/// </summary>
	public class importarcertificados3 : GXProcedure
	{
		/// <summary>
		/// Shares the caller's context, so IsMain stays false and cleanup leaves the caller's
		/// connections open.
		/// </summary>
		public importarcertificados3( IGxContext context )
		{
			this.context = context;
			IsMain = false;
			dsCouldAPP = context.GetDataStore("CouldAPP");
			dsDefault = context.GetDataStore("Default");
		}

      /// <summary>
      /// Standalone use: builds its own context and loads the data stores itself, and IsMain true
      /// makes cleanup close the connections it opened.
      /// </summary>
      public importarcertificados3( )
		{
			context = new GxContext(  );
			DataStoreUtil.LoadDataStores( context);
			dsCouldAPP = context.GetDataStore("CouldAPP");
			dsDefault = context.GetDataStore("Default");
			IsMain = true;
			context.SetDefaultTheme("Classic");
		}

		public void release( )
		{
		}


		/// <summary>
		/// Synchronous entry point. The outputs start as false and empty strings; after a clean
		/// import error stays false, FEError stays empty and the thumbprint holds the certificate's
		/// hexadecimal SHA-1 thumbprint, 40 characters long.
		/// </summary>
		public void execute( long aP0_empresaID ,
                           short aP1_ArchivoCertificadoId ,
                           string aP2_Password ,
                           out bool aP3_error ,
                           out string aP4_FEError ,
                           out string aP5_CertificadoThumbPrint )
		{
         this.AV17empresaID = aP0_empresaID;
         this.AV20ArchivoCertificadoId = aP1_ArchivoCertificadoId;
         this.AV14Password = aP2_Password;
         this.AV19error = false ;
         this.AV18FEError = "" ;
         this.AV16CertificadoThumbPrint = "" ;
         // initialize must run before executePrivate because it creates pr_default and the buffers
         // that cursor 0 fills.
         initialize();
		    executePrivate();
         aP3_error=this.AV19error;
         aP4_FEError=this.AV18FEError;
         aP5_CertificadoThumbPrint=this.AV16CertificadoThumbPrint;
		}

      /// <summary>
      /// Same run as execute, except the thumbprint comes back as the return value instead of an
      /// out parameter.
      /// </summary>
      public string executeUdp( long aP0_empresaID ,
                                short aP1_ArchivoCertificadoId ,
                                string aP2_Password ,
                                out bool aP3_error ,
                                out string aP4_FEError )
      {
         this.AV17empresaID = aP0_empresaID;
         this.AV20ArchivoCertificadoId = aP1_ArchivoCertificadoId;
         this.AV14Password = aP2_Password;
         this.AV19error = false ;
         this.AV18FEError = "" ;
         this.AV16CertificadoThumbPrint = "" ;
         initialize();
         executePrivate();
         aP3_error=this.AV19error;
         aP4_FEError=this.AV18FEError;
         return AV16CertificadoThumbPrint ;
      }

      public void executeSubmit( long aP0_empresaID ,
                                 short aP1_ArchivoCertificadoId ,
                                 string aP2_Password ,
                                 out bool aP3_error ,
                                 out string aP4_FEError ,
                                 out string aP5_CertificadoThumbPrint )
      {
         importarcertificados3 objimportarcertificados3;
         objimportarcertificados3 = new importarcertificados3();
         objimportarcertificados3.AV17empresaID = aP0_empresaID;
         objimportarcertificados3.AV20ArchivoCertificadoId = aP1_ArchivoCertificadoId;
         objimportarcertificados3.AV14Password = aP2_Password;
         objimportarcertificados3.AV19error = false ;
         objimportarcertificados3.AV18FEError = "" ;
         objimportarcertificados3.AV16CertificadoThumbPrint = "" ;
         // The new instance gets its own context, set up from this one's submit configuration, and
         // initialize is called on that instance rather than on this one.
         objimportarcertificados3.context.SetSubmitInitialConfig(context);
         objimportarcertificados3.initialize();
         // Returns as soon as the work item is queued; the background instance writes its results
         // only to its own fields and to the database.
         System.Threading.ThreadPool.QueueUserWorkItem( new System.Threading.WaitCallback( executePrivateCatch ),objimportarcertificados3);
         aP3_error=this.AV19error;
         aP4_FEError=this.AV18FEError;
         aP5_CertificadoThumbPrint=this.AV16CertificadoThumbPrint;
      }

      /// <summary>
      /// Thread-pool callback: runs the queued instance's import, logs any exception to the event
      /// log under "Design" and rethrows it.
      /// </summary>
      private void executePrivateCatch( object stateInfo )
      {
         try
         {
            ((importarcertificados3)stateInfo).executePrivate();
         }
         catch ( Exception e )
         {
            GXUtil.SaveToEventLog("Design", e);
            throw;
         }
      }

      private void executePrivate( )
      {
			/* Using cursor P00BW2 */
			pr_default.execute(0, new Object[] {AV17empresaID, AV20ArchivoCertificadoId});
			// Cursor 0 selects the row matching the company and file id; 101 is the status that
			// ends the loop, so with no matching row the body never runs and the thumbprint stays
			// empty.
			while ( (pr_default.getStatus(0) != 101) )
			{
				A586ArchivoCertificadoId = P00BW2_A586ArchivoCertificadoId[0] ;
				A1EmpresaId = P00BW2_A1EmpresaId[0] ;
				A582ArchivoCertificadoError = P00BW2_A582ArchivoCertificadoError[0] ;
				A583ArchivoCertificadoOk = P00BW2_A583ArchivoCertificadoOk[0] ;
				A585ArchivoCertificadoArchivo = P00BW2_A585ArchivoCertificadoArchivo[0] ;
				// The file column arrives as a path produced by getResults, and that path is what
				// the X509Certificate2 constructor below opens.
				AV21ArchivoCertificadoArchivo = A585ArchivoCertificadoArchivo;
				// The stored file is opened with the caller's password. MachineKeySet keeps the
				// private key in the machine key store rather than the user profile, so services
				// under other accounts can use it. PersistKeySet keeps the key after this object
				// is gone, and Exportable lets it be exported later.
				// A wrong password or a file that is not a certificate leaves the loop with the
				// thumbprint empty, so cleanup still runs and the caller gets the "cannot access" error.
				X509Certificate2 certificado;
				try
				{
					certificado = new X509Certificate2(AV21ArchivoCertificadoArchivo, AV14Password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
				}
				catch ( System.Security.Cryptography.CryptographicException )
				{
					break;
				}
				// A failure while opening the store or adding the certificate is caught and its
				// text kept as the error; processing continues, so the details are still read and
				// the CertificadosElectronicos row is still inserted while error comes back true.
				X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
				try
				{
					store.Open(OpenFlags.ReadWrite);
					store.Add(certificado);
					store.Close();
				}
				catch ( Exception e)
				{
					AV19error = true;
					AV18FEError = e.ToString();
				}
				// SimpleName with false reads the subject's simple name rather than the issuer's;
				// the issuer, validity dates, thumbprint and serial number are taken from the
				// loaded certificate as they are.
				AV8CertificadoSubject = certificado.GetNameInfo(X509NameType.SimpleName,false);
				AV9CertificadoEmisor = certificado.Issuer;
				AV10CertificadoFechaInicio = certificado.NotBefore;
				AV11CertificadoFechaFin = certificado.NotAfter;
				AV16CertificadoThumbPrint = certificado.Thumbprint;
				AV12CertificadoSerialNumber = certificado.SerialNumber;
				// Outcome written back to the file row: the store exception text with Ok set to 0,
				// or an empty error with Ok set to 1.
				if ( AV19error )
				{
					A582ArchivoCertificadoError = AV18FEError;
					A583ArchivoCertificadoOk = 0;
				}
				else
				{
					A582ArchivoCertificadoError = "";
					A583ArchivoCertificadoOk = 1;
				}
				/* Using cursor P00BW3 */
				pr_default.execute(1, new Object[] {A582ArchivoCertificadoError, A583ArchivoCertificadoOk, A1EmpresaId, A586ArchivoCertificadoId});
				pr_default.close(1);
				// Tells the Default store's smart cache that ArchivoCertificado was changed by the
				// update above.
				dsDefault.SmartCacheProvider.SetUpdated("ArchivoCertificado") ;
				// The body handles only the first row returned; leaving here skips any further
				// rows.
				break;
			}
			pr_default.close(0);
			// The insert runs only when a thumbprint was read. If the row is missing or its file
			// can't be opened, the thumbprint stays empty, and the caller gets the "cannot access"
			// error with nothing inserted.
			if ( ! String.IsNullOrEmpty(StringUtil.RTrim( AV16CertificadoThumbPrint)) )
			{
				A1EmpresaId = AV17empresaID;
				A354CertificadoThumbPrint = AV16CertificadoThumbPrint;
				A345CertificadoSubject = AV8CertificadoSubject;
				A350CertificadoEmisor = AV9CertificadoEmisor;
				A346CertificadoFechaInicio = AV10CertificadoFechaInicio;
				A347CertificadoFechaFin = AV11CertificadoFechaFin;
				// The real end date starts equal to NotAfter; clearing the null flag makes
				// setParameters send this date instead of NULL.
				A491CertificadoFechaFinReal = AV11CertificadoFechaFin;
				n491CertificadoFechaFinReal = false;
				A351CertificadoSerialNumber = AV12CertificadoSerialNumber;
				// New certificates are stored as active (1), while CertificadoAviso and
				// CertificadoEmpresa get 0 from the INSERT text itself.
				A348CertificadoActivo = 1;
				/* Using cursor P00BW4 */
				pr_default.execute(2, new Object[] {A1EmpresaId, A354CertificadoThumbPrint, A351CertificadoSerialNumber, A345CertificadoSubject, A346CertificadoFechaInicio, A347CertificadoFechaFin, A348CertificadoActivo, A350CertificadoEmisor, n491CertificadoFechaFinReal, A491CertificadoFechaFinReal});
				pr_default.close(2);
				dsDefault.SmartCacheProvider.SetUpdated("CertificadosElectronicos") ;
				// Status 1 from the insert sets Gx_err and the "GXM_noupdate" message; neither
				// reaches the out parameters, so error keeps whatever value the store step left.
				if ( (pr_default.getStatus(2) == 1) )
				{
					context.Gx_err = 1;
					Gx_emsg = context.GetMessage( "GXM_noupdate", "");
				}
				else
				{
					context.Gx_err = 0;
					Gx_emsg = "";
				}
			}
			else
			{
				// Reached when no row matched or the file could not be opened; in both cases
				// nothing was written to either table.
				AV19error = true;
				AV18FEError = "No se puede acceder al certificado";
			}
			// Reached on every path that doesn't throw; an exception from a cursor call, or a
			// non-cryptographic error while loading the file, skips it and with it the commit.
			cleanup();
      }

   	public override void cleanup( )
   	{
		   // Commits the update and the insert together under this procedure's name before any
		   // connection is closed.
		   context.CommitDataStores( "ImportarCertificados3");
			CloseOpenCursors();
         // Only an instance that built its own context closes the connections.
         if ( IsMain )
         {
            context.CloseConnections();
         }
         exitApplication();
      }

		protected void CloseOpenCursors()
		{
		}

		public override void initialize( )
		{
         // One-element arrays are the receive buffers for cursor 0; their order matches the first
         // inner array passed to DataStoreProvider and the buf indexes used in getResults.
         P00BW2_A586ArchivoCertificadoId = new short[1] ;
         P00BW2_A1EmpresaId = new long[1] ;
         P00BW2_A582ArchivoCertificadoError = new string[] {""} ;
         P00BW2_A583ArchivoCertificadoOk = new short[1] ;
         P00BW2_A585ArchivoCertificadoArchivo = new string[] {""} ;
         A582ArchivoCertificadoError = "";
         A585ArchivoCertificadoArchivo = "";
         AV21ArchivoCertificadoArchivo = "";
         AV8CertificadoSubject = "";
         AV9CertificadoEmisor = "";
         AV10CertificadoFechaInicio = DateTime.MinValue;
         AV11CertificadoFechaFin = DateTime.MinValue;
         AV12CertificadoSerialNumber = "";
         A354CertificadoThumbPrint = "";
         A345CertificadoSubject = "";
         A350CertificadoEmisor = "";
         A346CertificadoFechaInicio = DateTime.MinValue;
         A347CertificadoFechaFin = DateTime.MinValue;
         A491CertificadoFechaFinReal = DateTime.MinValue;
         A351CertificadoSerialNumber = "";
         Gx_emsg = "";
         // The three inner arrays line up with cursors 0, 1 and 2 from getCursors: only the select
         // fills result buffers, while the update and the insert take none.
         pr_default = new DataStoreProvider(context, new importarcertificados3__default(),
            new Object[][] {
                new Object[] {
               P00BW2_A586ArchivoCertificadoId, P00BW2_A1EmpresaId, P00BW2_A582ArchivoCertificadoError, P00BW2_A583ArchivoCertificadoOk, P00BW2_A585ArchivoCertificadoArchivo
               }
               , new Object[] {
               }
               , new Object[] {
               }
            }
         );
         // Starts each run with no error code, so a later status check sets it fresh.
         context.Gx_err = 0;
		}

		private short AV20ArchivoCertificadoId ;
		private short A586ArchivoCertificadoId ;
		private short A583ArchivoCertificadoOk ;
		private short A348CertificadoActivo ;
		private long AV17empresaID ;
		private long A1EmpresaId ;
		private string Gx_emsg ;
		private short[] P00BW2_A586ArchivoCertificadoId ;
		private long[] P00BW2_A1EmpresaId ;
		private string[] P00BW2_A582ArchivoCertificadoError ;
		private short[] P00BW2_A583ArchivoCertificadoOk ;
		private string[] P00BW2_A585ArchivoCertificadoArchivo ;
		private bool n491CertificadoFechaFinReal ;
		private bool AV19error ;
		private string AV14Password ;
		private string AV16CertificadoThumbPrint ;
		private string A582ArchivoCertificadoError ;
		private string AV18FEError ;
		private string AV8CertificadoSubject ;
		private string AV9CertificadoEmisor ;
		private string AV12CertificadoSerialNumber ;
		private string A354CertificadoThumbPrint ;
		private string A345CertificadoSubject ;
		private string A350CertificadoEmisor ;
		private string A351CertificadoSerialNumber ;
		private DateTime AV10CertificadoFechaInicio ;
		private DateTime AV11CertificadoFechaFin ;
		private DateTime A346CertificadoFechaInicio ;
		private DateTime A347CertificadoFechaFin ;
		private DateTime A491CertificadoFechaFinReal ;
		private string A585ArchivoCertificadoArchivo ;
		private string AV21ArchivoCertificadoArchivo ;
		private IGxDataStore dsCouldAPP ;
		private IGxDataStore dsDefault ;
		private IDataStoreProvider pr_default ;
}

/// <summary>
/// Holds the procedure's SQL; the cursor order in getCursors gives the numbers executePrivate
/// passes to pr_default: 0 is the select, 1 the update, 2 the insert.
/// </summary>
public class importarcertificados3__default : DataStoreHelperBase, IDataStoreHelper
{
	public ICursor[] getCursors( )
	{
		cursorDefinitions();
		return new Cursor[] {
		 new ForEachCursor(def[0])
		,new UpdateCursor(def[1])
		,new UpdateCursor(def[2])
		};
	}

	/// <summary>
	/// Static, so the definitions are built by the first getCursors call and reused by every later
	/// instance.
	/// </summary>
	private static CursorDef[] def;
	private void cursorDefinitions( )
	{
		if ( def == null )
		{
		Object[] prmP00BW2;
		 prmP00BW2 = new Object[] {
		new Object[] {"@AV17empresaID",SqlDbType.Decimal,18,0} ,
		new Object[] {"@AV20ArchivoCertificadoId",SqlDbType.SmallInt,4,0}
		} ;
		Object[] prmP00BW3;
		 prmP00BW3 = new Object[] {
		new Object[] {"@ArchivoCertificadoError",SqlDbType.VarChar,8000,0} ,
		new Object[] {"@ArchivoCertificadoOk",SqlDbType.SmallInt,1,0} ,
		new Object[] {"@EmpresaId",SqlDbType.Decimal,18,0} ,
		new Object[] {"@ArchivoCertificadoId",SqlDbType.SmallInt,4,0}
		} ;
		Object[] prmP00BW4;
		 prmP00BW4 = new Object[] {
		new Object[] {"@EmpresaId",SqlDbType.Decimal,18,0} ,
		new Object[] {"@CertificadoThumbPrint",SqlDbType.VarChar,200,0} ,
		new Object[] {"@CertificadoSerialNumber",SqlDbType.VarChar,200,0} ,
		new Object[] {"@CertificadoSubject",SqlDbType.VarChar,2000,0} ,
		new Object[] {"@CertificadoFechaInicio",SqlDbType.DateTime,8,5} ,
		new Object[] {"@CertificadoFechaFin",SqlDbType.DateTime,8,5} ,
		new Object[] {"@CertificadoActivo",SqlDbType.SmallInt,1,0} ,
		new Object[] {"@CertificadoEmisor",SqlDbType.VarChar,200,0} ,
		new Object[] {"@CertificadoFechaFinReal",SqlDbType.DateTime,8,5}
		} ;
		// The company id travels as Decimal with length 18 and the file id as SmallInt. WITH
		// (UPDLOCK) on the select takes an update lock on the row it reads, the same row that
		// cursor 1 then updates.
		def= new CursorDef[] {
			   new CursorDef("P00BW2", "SELECT [ArchivoCertificadoId], [EmpresaId], [ArchivoCertificadoError], [ArchivoCertificadoOk], [ArchivoCertificadoArchivo] FROM [ArchivoCertificado] WITH (UPDLOCK) WHERE [EmpresaId] = @AV17empresaID and [ArchivoCertificadoId] = @AV20ArchivoCertificadoId ORDER BY [EmpresaId], [ArchivoCertificadoId] ", true, GxErrorMask.GX_NOMASK | GxErrorMask.GX_MASKLOOPLOCK, false, this,prmP00BW2,1, GxCacheFrequency.OFF ,true,true )
			,new CursorDef("P00BW3", "UPDATE [ArchivoCertificado] SET [ArchivoCertificadoError]=@ArchivoCertificadoError, [ArchivoCertificadoOk]=@ArchivoCertificadoOk  WHERE [EmpresaId] = @EmpresaId AND [ArchivoCertificadoId] = @ArchivoCertificadoId", GxErrorMask.GX_NOMASK | GxErrorMask.GX_MASKLOOPLOCK,prmP00BW3)
			,new CursorDef("P00BW4", "INSERT INTO [CertificadosElectronicos] ([EmpresaId], [CertificadoThumbPrint], [CertificadoSerialNumber], [CertificadoSubject], [CertificadoFechaInicio], [CertificadoFechaFin], [CertificadoActivo], [CertificadoEmisor], [CertificadoFechaFinReal], [CertificadoAviso], [CertificadoEmpresa]) VALUES (@EmpresaId, @CertificadoThumbPrint, @CertificadoSerialNumber, @CertificadoSubject, @CertificadoFechaInicio, @CertificadoFechaFin, @CertificadoActivo, @CertificadoEmisor, @CertificadoFechaFinReal, convert(int, 0), convert(int, 0))", GxErrorMask.GX_NOMASK,prmP00BW4)
		};
		}
	}

	/// <summary>
	/// Copies the current row of cursor 0 into the buffers by column position, 1 to 5; the update
	/// and insert cursors return no rows, so they have no case here.
	/// </summary>
	public void getResults( int cursor ,
                           IFieldGetter rslt ,
                           Object[] buf )
	{
	      switch ( cursor )
	      {
	            case 0 :
	                  ((short[]) buf[0])[0] = rslt.getShort(1);
	                  ((long[]) buf[1])[0] = rslt.getLong(2);
	                  ((string[]) buf[2])[0] = rslt.getVarchar(3);
	                  ((short[]) buf[3])[0] = rslt.getShort(4);
	                  ((string[]) buf[4])[0] = rslt.getBLOBFile(5, "tmp", "");
	                  return;
	      }
	}

	/// <summary>
	/// Binds values in the order of the Object[] given to pr_default.execute; for cursor 1 that is
	/// the error text, the Ok flag, then the two key columns, matching the @ parameters in the
	/// UPDATE text.
	/// </summary>
	public void setParameters( int cursor ,
                              IFieldSetter stmt ,
                              Object[] parms )
	{
	      switch ( cursor )
	      {
	            case 0 :
	                  stmt.SetParameter(1, (long)parms[0]);
	                  stmt.SetParameter(2, (short)parms[1]);
	                  return;
	            case 1 :
	                  stmt.SetParameter(1, (string)parms[0]);
	                  stmt.SetParameter(2, (short)parms[1]);
	                  stmt.SetParameter(3, (long)parms[2]);
	                  stmt.SetParameter(4, (short)parms[3]);
	                  return;
	            case 2 :
	                  stmt.SetParameter(1, (long)parms[0]);
	                  stmt.SetParameter(2, (string)parms[1]);
	                  stmt.SetParameter(3, (string)parms[2]);
	                  stmt.SetParameter(4, (string)parms[3]);
	                  stmt.SetParameterDatetime(5, (DateTime)parms[4]);
	                  stmt.SetParameterDatetime(6, (DateTime)parms[5]);
	                  stmt.SetParameter(7, (short)parms[6]);
	                  stmt.SetParameter(8, (string)parms[7]);
	                  // parms[8] is the null flag for CertificadoFechaFinReal; executePrivate sets
	                  // it false, so position 9 carries NotAfter, for example a certificate valid
	                  // to the end of next year stores that same end date here.
	                  if ( (bool)parms[8] )
	                  {
	                     stmt.setNull( 9 , SqlDbType.DateTime );
	                  }
	                  else
	                  {
	                     stmt.SetParameterDatetime(9, (DateTime)parms[9]);
	                  }
	                  return;
	      }
	}

}

}
