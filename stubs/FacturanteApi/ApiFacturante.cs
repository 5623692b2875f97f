// Reemplazo de la API web de Facturante (y de AFIP detrás de ella): Token/ y ElectronicDocument/ en 127.0.0.1,
// con los comprobantes en memoria. Numera y autoriza por CAE, acepta los comprobantes firmados por CAEA del período
// y rechaza lo que AFIP rechazaría (factura A sin CUIT del receptor, total no mayor a 0, CAEA fuera de período).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace FacturanteApiStub
{
    /// <summary>
    /// Cuenta de la empresa en Facturante: credenciales, CUIT y punto de venta CAEA.
    /// </summary>
    public class Cuenta
    {
        public string Usuario { get; set; }
        public string Contrasena { get; set; }
        public string Cuit { get; set; }
        public int PosCaea { get; set; }
    }

    public class ApiFacturante : IDisposable
    {
        private readonly HttpListener escucha = new HttpListener();
        private readonly Cuenta cuenta;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly List<JsonObject> documentos = new List<JsonObject>();
        private readonly Dictionary<(int pos, int tipo, int general), long> ultimosNumeros = new Dictionary<(int, int, int), long>();

        public string Url { get; }

        public ApiFacturante(string url, Cuenta cuenta)
        {
            Url = url.EndsWith("/") ? url : url + "/";
            this.cuenta = cuenta;
            escucha.Prefixes.Add(Url);
            escucha.Start();
            Task.Run(Escuchar);
        }

        private async Task Escuchar()
        {
            while (escucha.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = await escucha.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Atender(contexto));
            }
        }

        private void Atender(HttpListenerContext contexto)
        {
            var pedido = contexto.Request;
            string ruta = pedido.Url.AbsolutePath.Substring(new Uri(Url).AbsolutePath.Length).Trim('/');
            string cuerpo = new StreamReader(pedido.InputStream).ReadToEnd();
            (int estado, JsonNode respuesta) resultado;
            lock (documentos)
            {
                if (ruta.Equals("Token", StringComparison.OrdinalIgnoreCase) && pedido.HttpMethod == "POST")
                    resultado = Token(JsonNode.Parse(cuerpo));
                else if (!ruta.Equals("ElectronicDocument", StringComparison.OrdinalIgnoreCase))
                    resultado = (404, Errores(404, "Recurso inexistente"));
                else if (!tokens.Contains((pedido.Headers["Authorization"] ?? "").Replace("Bearer ", "")))
                    resultado = (401, Errores(401, "Token inválido"));
                else if (pedido.HttpMethod == "GET")
                    resultado = (200, Respuesta("documents", new JsonArray(DocumentosDe(pedido.QueryString["externalSoftwareId"]).Select(d => d.DeepClone()).ToArray())));
                else
                    resultado = Firmar(JsonNode.Parse(cuerpo).AsArray());
            }
            var bytes = Encoding.UTF8.GetBytes(resultado.respuesta.ToJsonString());
            contexto.Response.StatusCode = resultado.estado;
            contexto.Response.ContentType = "application/json";
            contexto.Response.OutputStream.Write(bytes);
            contexto.Response.Close();
        }

        private (int, JsonNode) Token(JsonNode credenciales)
        {
            if ((string)credenciales["Username"] != cuenta.Usuario || (string)credenciales["Password"] != cuenta.Contrasena)
                return (401, Errores(401, "Usuario o contraseña incorrectos"));
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            tokens.Add(token);
            return (200, Respuesta("token", token));
        }

        private (int, JsonNode) Firmar(JsonArray pedidos)
        {
            foreach (var pedido in pedidos)
            {
                string codigo = (string)pedido["header"]["identification"][0]["Code"];
                if (DocumentosDe(codigo).Any(d => (string)d["state"]["state"] == "AUTHORIZED"))
                    return (400, Errores(400, $"Ya existe en Facturante un Comprobante emitido para la empresa {cuenta.Cuit} con el identificador {codigo}"));
            }
            var respuesta = Respuesta("documents", new JsonArray(pedidos.Select(p => Procesar(p).DeepClone()).ToArray()));
            respuesta["response"]["contingencyData"] = DatosContingencia();
            return (200, respuesta);
        }

        private JsonObject Procesar(JsonNode pedido)
        {
            var cabecera = pedido["header"];
            var detalle = cabecera["detail"];
            var receptor = cabecera["receiver"];
            int tipo = (int)cabecera["documentType"], general = (int)cabecera["documentGeneralType"], pos = (int)detalle["pos"];
            int tipoDocReceptor = (int)receptor["documentType"];
            string caea = (string)detalle["fiscalAuthorizationCode"];
            var fecha = DateTime.ParseExact((string)detalle["Dates"][0]["DateTime"], "yyyy/MM/dd", CultureInfo.InvariantCulture);
            double total = Math.Round(Modificar(pedido["items"].AsArray().Sum(i => Modificar((double)i["quantity"] * (double)i["price"]["unitprice"], i["modifications"])),
                                                cabecera["modifications"]), 2);
            string motivo = tipo == 1 && tipoDocReceptor != 1 ? "Un comprobante A requiere un receptor identificado por CUIT"
                          : total <= 0 ? "El importe total del comprobante debe ser mayor a 0"
                          : caea != null && (pos != cuenta.PosCaea || caea != CodigoCaea(InicioPeriodo(fecha))) ? "El CAEA informado no corresponde al punto de venta o al período del comprobante"
                          : null;
            var documento = new JsonObject
            {
                ["identifications"] = new JsonObject { ["internalId"] = documentos.Count + 1, ["externalId"] = (string)cabecera["identification"][0]["Code"] },
                ["importResult"] = new JsonObject { ["result"] = true },
                ["total"] = total,
                ["receiver"] = new JsonObject
                {
                    ["documentNumber"] = (string)receptor["documentNumber"],
                    ["documentTypeId"] = tipoDocReceptor,
                    ["businessName"] = (string)receptor["businessName"],
                    ["taxTreatmentId"] = (int)receptor["taxTreatment"]
                }
            };
            if (motivo != null)
            {
                documento["state"] = new JsonObject { ["id"] = 4, ["state"] = "REJECTED" };
                documento["fiscalData"] = new JsonObject { ["governmentMessage"] = motivo };
            }
            else
            {
                var clave = (pos, tipo, general);
                long numero = caea != null ? (int)detalle["authorizedNumber"] : UltimoNumero(clave) + 1;
                ultimosNumeros[clave] = Math.Max(numero, UltimoNumero(clave));
                // The CAE here is a random 14-digit number, eight random digits times 1000000 plus
                // up to six more (12345678 * 1000000 + 42 gives 12345678000042), while AFIP
                // assigns the real code.
                string codigo = caea ?? (RandomNumberGenerator.GetInt32(10000000, 100000000) * 1000000L + RandomNumberGenerator.GetInt32(1000000)).ToString();
                string letra = tipo == 1 ? (general == 1 ? "FA" : "NCA") : (general == 1 ? "FB" : "NCB");
                var qr = new JsonObject
                {
                    ["ver"] = 1, ["fecha"] = fecha.ToString("yyyy-MM-dd"), ["cuit"] = long.Parse(cuenta.Cuit), ["ptoVta"] = pos,
                    ["tipoCmp"] = (tipo == 1 ? 0 : 5) + (general == 1 ? 1 : 3), ["nroCmp"] = numero, ["importe"] = total, ["moneda"] = "PES", ["ctz"] = 1,
                    ["tipoDocRec"] = tipoDocReceptor switch { 1 => 80, 3 => 91, 4 => 94, 5 => 96, 7 => 86, _ => 99 },
                    ["nroDocRec"] = long.TryParse((string)receptor["documentNumber"], out long nroDoc) ? nroDoc : 0,
                    ["tipoCodAut"] = caea != null ? "A" : "E", ["codAut"] = long.Parse(codigo)
                };
                documento["state"] = new JsonObject { ["id"] = 3, ["state"] = "AUTHORIZED" };
                documento["fiscalData"] = new JsonObject
                {
                    ["fiscalAuthorizationMode"] = caea != null ? "CAEA" : "CAE",
                    ["fullNumber"] = $"{letra} {pos:D5}-{numero:D8}",
                    ["nationalAuthorizationCode"] = codigo,
                    ["nationalAuthorizationCodeExpires"] = (caea != null ? FinPeriodo(InicioPeriodo(fecha)) : DateTime.Today.AddDays(10)).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                };
                documento["accessData"] = new JsonObject { ["fiscalQrUrl"] = "https://www.afip.gob.ar/fe/qr/?p=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(qr.ToJsonString())) };
            }
            documentos.Add(documento);
            return documento;
        }

        /// <summary>
        /// Aplica descuentos (Type 1) y recargos (Type 2), por monto (AmountType 1) o por porcentaje (AmountType 2).
        /// </summary>
        private static double Modificar(double importe, JsonNode modificaciones)
        {
            foreach (var m in modificaciones?.AsArray() ?? new JsonArray())
            {
                double monto = (int)m["AmountType"] == 2 ? importe * (double)m["Amount"] / 100 : (double)m["Amount"];
                importe += (int)m["Type"] == 1 ? -monto : monto;
            }
            return importe;
        }

        private IEnumerable<JsonObject> DocumentosDe(string codigo) => documentos.Where(d => (string)d["identifications"]["externalId"] == codigo);

        private long UltimoNumero((int, int, int) clave) => ultimosNumeros.TryGetValue(clave, out long numero) ? numero : 0;

        /// <summary>
        /// Los CAEA de AFIP son por quincena: del 1 al 15 y del 16 al fin de mes.
        /// </summary>
        private static DateTime InicioPeriodo(DateTime fecha) => new DateTime(fecha.Year, fecha.Month, fecha.Day <= 15 ? 1 : 16);

        private static DateTime FinPeriodo(DateTime inicio) => inicio.Day == 1 ? inicio.AddDays(14) : inicio.AddDays(1 - inicio.Day).AddMonths(1).AddDays(-1);

        /// <summary>
        /// Código CAEA de 14 dígitos, derivado del CUIT y del período: el mismo en cada arranque.
        /// </summary>
        private string CodigoCaea(DateTime inicio)
        {
            // AFIP grants each CAEA on request; here the first 8 hash bytes, read by BitConverter
            // as an unsigned number, are taken modulo 90000000000000 and added to 10000000000000,
            // which keeps the code between 10000000000000 and 99999999999999.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{cuenta.Cuit}-{inicio:yyyyMMdd}"));
            return (10000000000000 + BitConverter.ToUInt64(hash) % 90000000000000).ToString();
        }

        private JsonObject DatosContingencia()
        {
            JsonObject Periodo(DateTime inicio) => new JsonObject
            {
                ["authorizationCode"] = CodigoCaea(inicio),
                ["validFrom"] = inicio.ToString("yyyy-MM-dd"),
                ["validThru"] = FinPeriodo(inicio).ToString("yyyy-MM-dd")
            };
            var actual = InicioPeriodo(DateTime.Today);
            string prefijo = cuenta.PosCaea.ToString("D5");
            var ultimos = new JsonArray();
            foreach (int tipo in new[] { 1, 3 })
                foreach (int general in new[] { 1, 2 })
                    ultimos.Add(new JsonObject { ["generalType"] = general, ["documentType"] = tipo, ["lastNumber"] = UltimoNumero((cuenta.PosCaea, tipo, general)) });
            return new JsonObject
            {
                ["contingencyDetail"] = new JsonArray(new JsonObject
                {
                    ["posId"] = cuenta.PosCaea,
                    ["prefix"] = prefijo,
                    ["contingencyPos"] = new JsonObject
                    {
                        ["id"] = cuenta.PosCaea, ["prefix"] = prefijo, ["currentPeriod"] = Periodo(actual),
                        ["nextPeriod"] = Periodo(FinPeriodo(actual).AddDays(1)), ["lastNumbers"] = ultimos
                    }
                })
            };
        }

        private static JsonObject Respuesta(string nombre, JsonNode valor) => new JsonObject { ["response"] = new JsonObject { [nombre] = valor } };

        private static JsonObject Errores(int codigo, string mensaje) =>
            new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["code"] = codigo, ["message"] = mensaje }) };

        public void Dispose() => escucha.Close();
    }
}
