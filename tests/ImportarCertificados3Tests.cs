/*
 * Tests the certificate import procedure against one shared SQLite database, rebuilt once per test
 * run by the static constructor. Each test uses its own company id (1 to 4), so tests sharing the
 * database do not see each other's rows. Helpers seed a file row holding the bytes of
 * certificado.pfx and read results back through their own connections, separate from the
 * procedure's context.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using GeneXus.Application;
using GeneXus.Data;
using GeneXus.Programs;
using Microsoft.Data.Sqlite;
using Xunit;

// The callers build their context from App.config, whose "Default" store is a SQLite file made from src/Schema.sql.
public class ImportarCertificados3Tests
{
	const string Password = "clave";
	static readonly string Pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificado.pfx");
	static readonly X509Certificate2 Certificate = new X509Certificate2(Pfx, Password);

	static ImportarCertificados3Tests()
	{
		// Deleting the file named by the "Default" Data Source makes every run start from
		// Schema.sql alone; File.Delete does nothing when the file is absent.
		File.Delete(new SqliteConnectionStringBuilder(ConfigurationManager.AppSettings["Default"]).DataSource);
		Sql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql")));
	}

	/// <summary>
	/// Values bind in order as $0, $1 and so on, matching the placeholders in the SQL text.
	/// </summary>
	static object Sql( string sql, params object[] values )
	{
		using ( SqliteConnection connection = new SqliteConnection(ConfigurationManager.AppSettings["Default"]) )
		{
			connection.Open();
			SqliteCommand command = new SqliteCommand(sql, connection);
			for ( int i = 0; i < values.Length; i++ )
				command.Parameters.AddWithValue("$" + i, values[i]);
			// SQLite returns integers as Int64, so counts and flags are compared with long
			// literals such as 0L and 1L.
			return command.ExecuteScalar();
		}
	}

	static void StoreFile( long empresa ) { Sql("INSERT INTO ArchivoCertificado (EmpresaId, ArchivoCertificadoId, ArchivoCertificadoArchivo) VALUES ($0, 1, $1)", empresa, File.ReadAllBytes(Pfx)); }

	static object Certificates( long empresa ) { return Sql("SELECT COUNT(*) FROM CertificadosElectronicos WHERE EmpresaId = $0", empresa); }

	static IGxContext CallerContext( )
	{
		GxContext context = new GxContext();
		DataStoreUtil.LoadDataStores(context);
		return context;
	}

	[Fact]
	public void ImportInstallsTheCertificateAndRecordsIt( )
	{
		// The certificate is removed from the machine store first, so the later lookup proves this
		// import installed it.
		X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
		store.Open(OpenFlags.ReadWrite);
		store.Remove(Certificate);
		store.Close();
		StoreFile(1);
		bool error;
		string message, thumbprint;
		new importarcertificados3(CallerContext()).execute(1, 1, Password, out error, out message, out thumbprint);
		Assert.False(error);
		Assert.Equal("", message);
		Assert.Equal(Certificate.Thumbprint, thumbprint);
		// "1|" means ArchivoCertificadoOk is 1 and ArchivoCertificadoError is empty.
		Assert.Equal("1|", Sql("SELECT ArchivoCertificadoOk || '|' || ArchivoCertificadoError FROM ArchivoCertificado WHERE EmpresaId = 1"));
		string end = Certificate.NotAfter.ToString("yyyy-MM-dd HH:mm:ss");
		// The end date fills both CertificadoFechaFin and CertificadoFechaFinReal; the trailing 1,
		// 0, 0 are the asserted Activo, Aviso and Empresa values.
		Assert.Equal(string.Join("|", thumbprint, "Empresa de Prueba", Certificate.Issuer, Certificate.SerialNumber,
			Certificate.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"), end, end, 1, 0, 0),
			Sql("SELECT group_concat(CertificadoThumbPrint || '|' || CertificadoSubject || '|' || CertificadoEmisor || '|' || CertificadoSerialNumber || '|' || " +
				"CertificadoFechaInicio || '|' || CertificadoFechaFin || '|' || CertificadoFechaFinReal || '|' || CertificadoActivo || '|' || CertificadoAviso || '|' || CertificadoEmpresa) " +
				"FROM CertificadosElectronicos WHERE EmpresaId = 1"));
		store.Open(OpenFlags.ReadOnly);
		Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false));
		store.Close();
	}

	[Fact]
	public void MissingFileRowOrWrongPasswordIsAnErrorAndInsertsNothing( )
	{
		bool error;
		string message, thumbprint;
		// Company 2 has no file row yet, so this first call fails before any password is tried.
		new importarcertificados3(CallerContext()).execute(2, 1, Password, out error, out message, out thumbprint);
		Assert.True(error);
		Assert.Equal("No se puede acceder al certificado", message);
		Assert.Equal("", thumbprint);
		StoreFile(2);
		new importarcertificados3(CallerContext()).execute(2, 1, "mala", out error, out message, out thumbprint);
		Assert.True(error);
		Assert.Equal("No se puede acceder al certificado", message);
		Assert.Equal(0L, Certificates(2));
	}

	[Fact]
	public void ImportingTheSameFileAgainSetsGxErr( )
	{
		StoreFile(3);
		IGxContext context = CallerContext();
		bool error;
		string message, thumbprint;
		new importarcertificados3(context).execute(3, 1, Password, out error, out message, out thumbprint);
		Assert.Equal(0, context.Gx_err);
		// The second import on the same context still returns the thumbprint but sets Gx_err to 1,
		// and the count stays at one row.
		Assert.Equal(Certificate.Thumbprint, new importarcertificados3(context).executeUdp(3, 1, Password, out error, out message));
		Assert.Equal(1, context.Gx_err);
		Assert.Equal(1L, Certificates(3));
	}

	[Fact]
	public void SubmitImportsInTheBackground( )
	{
		StoreFile(4);
		bool error;
		string message, thumbprint;
		new importarcertificados3(CallerContext()).executeSubmit(4, 1, Password, out error, out message, out thumbprint);
		// The submitted run finishes on another thread, so the count is polled every 100 ms for up
		// to 30 seconds.
		for ( int waited = 0; waited < 30000 && (long)Certificates(4) == 0; waited += 100 )
			Thread.Sleep(100);
		Assert.Equal(1L, Certificates(4));
		Assert.Equal(1L, Sql("SELECT ArchivoCertificadoOk FROM ArchivoCertificado WHERE EmpresaId = 4"));
	}
}
