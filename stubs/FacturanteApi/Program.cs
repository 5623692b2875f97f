// Reemplazo de la API de Facturante: dotnet run --project stubs/FacturanteApi -- <url> <cuenta.json>
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using FacturanteApiStub;

string url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/api/";
var cuenta = JsonSerializer.Deserialize<Cuenta>(File.ReadAllText(args.Length > 1 ? args[1] : "stubs/FacturanteApi/cuenta.json"));
using var api = new ApiFacturante(url, cuenta);
Console.WriteLine($"API de Facturante (reemplazo) en {api.Url}, cuenta {cuenta.Usuario}, CUIT {cuenta.Cuit}, PV CAEA {cuenta.PosCaea}");
Thread.Sleep(Timeout.Infinite);
