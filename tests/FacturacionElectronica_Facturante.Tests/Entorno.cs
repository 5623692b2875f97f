// Entorno de los tests: los reemplazos de SQL Server y de Facturante en puertos libres de 127.0.0.1, una base SQLite nueva
// con los dos scripts, y el plug-in creado y sus documentos registrados como lo hace el host de ejemplo.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using FacturanteApiStub;
using IPoint.Commons.Interfaces;
using IPoint.Entities;
using Newtonsoft.Json.Linq;
using SqlServerStub;

public class Entorno : IDisposable
{
    /// <summary>
    /// Walks up from the test output folder, one parent at a time, until it reaches a folder that
    /// holds the solution file.
    /// </summary>
    public static readonly string Raiz = BuscarRaiz(AppContext.BaseDirectory);
    /// <summary>
    /// This counter is static, so invoice IDs keep rising across every Entorno in the process. The
    /// first NuevaFactura gets 2001.
    /// </summary>
    private static long ultimoId = 2000;
    /// <summary>
    /// Each Entorno gets its own new database file, so the two scripts always run against an empty
    /// base.
    /// </summary>
    private readonly string archivoBase = Path.Combine(Path.GetTempPath(), $"facturante-tests-{Guid.NewGuid():N}.db");
    private readonly ServidorSql sql;
    public readonly ApiFacturante Api, ApiAjena;
    public readonly string ConnectionString;

    public Entorno()
    {
        // Port 0 lets the SQL server pick its own port. The connection string then uses the port
        // it reports through Puerto.
        sql = new ServidorSql(0, archivoBase, Path.Combine(Raiz, "src", "FacturacionElectronica_Facturante", "Facturante.sql"), Path.Combine(Raiz, "stubs", "IPoint", "IPoint.sql"));
        ConnectionString = $"Server=127.0.0.1,{sql.Puerto};Database=iPoint;User Id=sa;Password=iPoint;Encrypt=false";
        var cuenta = JsonSerializer.Deserialize<Cuenta>(File.ReadAllText(Path.Combine(Raiz, "stubs", "FacturanteApi", "cuenta.json")));
        Api = new ApiFacturante($"http://127.0.0.1:{PuertoLibre()}/api/", cuenta);
        // ApiAjena is a second, separate API instance with the same account. It never issued the
        // token the plug-in stores, which is what FirmadorRechazado depends on.
        ApiAjena = new ApiFacturante($"http://127.0.0.1:{PuertoLibre()}/api/", cuenta);
    }

    private static string BuscarRaiz(string carpeta) =>
        File.Exists(Path.Combine(carpeta, "FacturacionElectronica_Facturante.sln")) ? carpeta : BuscarRaiz(Path.GetDirectoryName(carpeta.TrimEnd(Path.DirectorySeparatorChar)));

    private static int PuertoLibre()
    {
        // Binding port 0 on loopback makes the OS assign a free port. The listener is stopped
        // right away so the API can bind that port.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    /// <summary>
    /// example/settings.json apuntado a los reemplazos de los tests; la URL de la API va sin la barra final.
    /// </summary>
    public JObject Configuracion(Action<JObject> cambiar = null)
    {
        var configuracion = JObject.Parse(File.ReadAllText(Path.Combine(Raiz, "example", "settings.json")));
        configuracion["ConnectionString"] = ConnectionString;
        // The URL goes in without its trailing slash, matching how example/settings.json writes
        // it.
        configuracion["Parametros"]["FE_PATH_FIRMADOR"] = Api.Url.TrimEnd('/');
        cambiar?.Invoke(configuracion);
        return configuracion;
    }

    public IFirmadorElectronico Firmador(Action<JObject> cambiar = null) => HostPOS.CrearFirmador(Configuracion(cambiar));

    /// <summary>
    /// The .invalid top-level domain never resolves, so the ping always fails and the plug-in
    /// behaves as if there were no connection.
    /// </summary>
    public IFirmadorElectronico FirmadorSinRed() => Firmador(c => c["Parametros"]["FE_REFERENCIA_PING"] = "sin-red.invalid");

    /// <summary>
    /// Apunta a una API que no emitió el token guardado: Token/ no se vuelve a pedir y ElectronicDocument/ responde 401.
    /// </summary>
    public IFirmadorElectronico FirmadorRechazado(int caeaPosId = 5) => Firmador(c =>
    {
        c["Parametros"]["FE_PATH_FIRMADOR"] = ApiAjena.Url;
        // POS 5 is the point of sale whose contingency rows the tests query. Passing 99 selects a
        // POS with no contingency data.
        c["POS"]["CAEAPosID"] = caeaPosId;
    });

    public RetornoFirmaFactura Firmar(IFirmadorElectronico firmador, FacturaSelectionData factura) => HostPOS.Firmar(firmador, ConnectionString, factura);

    /// <summary>
    /// Firma una factura en línea: deja un token de la API de los tests y los datos CAEA guardados.
    /// </summary>
    public RetornoFirmaFactura FirmarEnLinea() => Firmar(Firmador(), NuevaFactura());

    /// <summary>
    /// Factura B a consumidor final de una línea de $1000 con IVA 21%; con CUIT del cliente, factura A.
    /// </summary>
    public FacturaSelectionData NuevaFactura(string cuitCliente = null)
    {
        var factura = new FacturaSelectionData
        {
            ID = Interlocked.Increment(ref ultimoId), IDSucursal = 1, SerieInterna = "3", FechaDocumento = DateTime.Today,
            NroRegImpositivoSucursal = "30-71234567-9", MonedaCodigo = "ARS", TotalFinalIVAIncl = 1000m,
            NumRegImpositivo = cuitCliente, ClienteRUT = cuitCliente, Cliente = cuitCliente == null ? null : "Distribuidora Sur SA"
        };
        factura.Lineas.Add(new FacturaSelectionData.FacturaLineaSelectionData
        {
            Cantidad = 1, TextoLinea = "Yerba mate 1 kg", CodigoSKU = "YER1", PrecioUnitario = 1000m, TotalLinea = 1000m, ImporteLineaDescIncludios = 1000m, Impuesto = 21m
        });
        return factura;
    }

    public object Valor(string consulta)
    {
        using (var conn = new SqlConnection(ConnectionString))
        using (var cmd = new SqlCommand(consulta, conn))
        {
            conn.Open();
            // ExecuteScalar gives the first column of the first row, or null when there are no
            // rows. Pendiente relies on that null to detect a deleted row.
            return cmd.ExecuteScalar();
        }
    }

    /// <summary>
    /// Datos del QR de AFIP de la URL.
    /// </summary>
    public static JObject Qr(string url) => JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(url.Substring(url.IndexOf("?p=") + 3))));

    /// <summary>
    /// El JSON que el plug-in envió a Facturante para la factura, leído de su log de requests.
    /// </summary>
    public static JObject RequestEnviado(long idFactura)
    {
        // The request log is one file per day, named with MM_dd_yyyy. Each request is logged as a
        // "Factura ID n" line followed by a JSON array on the next line.
        var lineas = File.ReadAllLines(@"C:\iPoint_Files\Logs\Facturante\" + $"Facturante_Request_{DateTime.Today:MM_dd_yyyy}.txt");
        // LastIndexOf picks the latest request when the same invoice was sent more than once.
        int i = Array.LastIndexOf(lineas, $"Factura ID {idFactura}");
        return (JObject)JArray.Parse(lineas[i + 1])[0];
    }

    public void Dispose()
    {
        Api.Dispose();
        ApiAjena.Dispose();
        sql.Dispose();
        // The file is deleted only after the SQL server using it has been disposed.
        File.Delete(archivoBase);
    }
}
