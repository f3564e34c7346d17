// Starts the stand-ins in this folder, for SQL Server (SqlServer.cs) and the patient service
// (PatientService.cs), on 127.0.0.1, after running the .sql files named on the command line.
// They print each request and its answer until the process is stopped.
using System.Threading;

Stubs.SqlServer.Start(args);
Stubs.PatientService.Start();
System.Console.WriteLine("Stand-ins listening on 127.0.0.1:1433 (TDS) and 127.0.0.1:5080 (HTTP)");
Thread.Sleep(Timeout.Infinite);
