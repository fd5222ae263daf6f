// Standalone caller: mono Example.exe <company id> <file id> <password>
using System;
using GeneXus.Programs;

static class Program
{
	static void Main( string[] args )
	{
		bool error;
		string message, thumbprint;
		new importarcertificados3().execute(long.Parse(args[0]), short.Parse(args[1]), args[2], out error, out message, out thumbprint);
		Console.WriteLine("error: " + error);
		Console.WriteLine("message: " + message);
		Console.WriteLine("thumbprint: " + thumbprint);
	}
}
