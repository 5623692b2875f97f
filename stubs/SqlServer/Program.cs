// Reemplazo de SQL Server: dotnet run --project stubs/SqlServer -- <puerto> <archivo de base> [script.sql ...]
// Los scripts se ejecutan al iniciar, cuando el archivo de base todavía no existe.
using System;
using System.Linq;
using System.Threading;
using SqlServerStub;

int puerto = args.Length > 0 ? int.Parse(args[0]) : 14330;
string archivo = args.Length > 1 ? args[1] : "iPoint.db";
using var servidor = new ServidorSql(puerto, archivo, args.Skip(2).ToArray());
Console.WriteLine($"SQL Server (reemplazo) en 127.0.0.1,{servidor.Puerto} sobre {archivo}");
Thread.Sleep(Timeout.Infinite);
