// Host de ejemplo: dotnet run --project example -- <settings.json> <comando> [argumento]
// Comandos: firmar <factura.json> | enviar | pendientes | borrar <id> | procesado <id> | mail <idCliente> | alertas
using System;
using System.Globalization;
using System.IO;
using IPoint.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Both this thread and threads started later format and parse by es-AR rules, which use a comma as
// the decimal separator.
CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("es-AR");
try
{
    // A missing argument throws IndexOutOfRangeException, which the catch below turns into its
    // message on standard error and exit code 1.
    var configuracion = JObject.Parse(File.ReadAllText(args[0]));
    // The signer is built before the command is read, so every command, an unknown one too, needs
    // a configuration with POS, Parametros and ConnectionString.
    var firmador = HostPOS.CrearFirmador(configuracion);
    switch (args[1])
    {
        case "firmar":
            var factura = JsonConvert.DeserializeObject<FacturaSelectionData>(File.ReadAllText(args[2]));
            Console.WriteLine(JsonConvert.SerializeObject(HostPOS.Firmar(firmador, (string)configuracion["ConnectionString"], factura), Formatting.Indented));
            break;
        case "enviar":
            firmador.EnvioFacturasPendientes(Console.WriteLine);
            break;
        case "pendientes":
            Console.WriteLine(firmador.GetCantidadFacturasPendientes());
            break;
        case "borrar":
            firmador.DeleteFactura(long.Parse(args[2]), false);
            break;
        case "procesado":
            firmador.UpdateEstadoFactura(long.Parse(args[2]));
            break;
        case "mail":
            Console.WriteLine(firmador.GetMailCliente(long.Parse(args[2])));
            break;
        case "alertas":
            firmador.MostrarAlertaCAEs(Console.WriteLine);
            firmador.MostrarAlertaCertificados(Console.WriteLine);
            break;
        default:
            throw new ArgumentException($"Comando desconocido: {args[1]}");
    }
    // The returned value becomes the process exit code: 0 here, 1 after any exception.
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
