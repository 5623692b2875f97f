// Tests del plug-in: lo que hace para el POS y luego las reglas y los errores de los que depende.
// El plug-in guarda el token y la entrada en contingencia en campos estáticos: todos los tests van en esta clase (se
// corren de a uno) y ninguno depende del orden; el que entra en contingencia también sale.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using IPoint.Commons.Exceptions;
using IPoint.Entities;
using Newtonsoft.Json.Linq;
using Xunit;

public class FirmadorTests : IClassFixture<Entorno>
{
    /// <summary>
    /// One Entorno is shared by every test in the class, so the database, the API stubs and the log
    /// files carry rows from earlier tests. Tests therefore take fresh IDs from NuevaFactura and
    /// compare counts and CAEA numbers against values read at the start, never against absolutes.
    /// </summary>
    private readonly Entorno entorno;

    public FirmadorTests(Entorno entorno)
    {
        this.entorno = entorno;
        // Fixes the culture of the test thread, so number and date formatting during signing does
        // not depend on the machine's culture. Texts such as "$ 910" in the comments depend on
        // that formatting.
        CultureInfo.CurrentCulture = new CultureInfo("es-AR");
    }

    /// <summary>
    /// Reads the last CAEA number used for point of sale 5. The cast needs the row to exist, so
    /// callers first sign online with FirmarEnLinea, which saves the CAEA data.
    /// </summary>
    private long UltimoNumeroCAEA() => (long)entorno.Valor("SELECT LastNumber FROM Facturante_Contingency_Data WHERE POSId=5 AND DocumentType=3 AND GeneralType=1");

    /// <summary>
    /// ExecuteScalar gives null when the document has no pending row, which the delete test relies
    /// on. The column name is spliced into the SQL, so only fixed names may be passed.
    /// </summary>
    private object Pendiente(long id, string columna = "Estado") => entorno.Valor($"SELECT {columna} FROM ENVIO_PENDIENE_FACTURANTE WHERE ID_DOCUMENTO={id}");

    /// <summary>
    /// Each row replaces one setting with JToken.Parse(valor): "null" gives a JSON null, "''" an
    /// empty string, "' '" a single space, and the numbers stay numbers. The expected texts use the
    /// plug-in's own parameter names (UserFacturante, URL_WS…), not the dictionary keys.
    /// </summary>
    [Theory]
    [InlineData("POS", "CAEPosID", "null", "No se pudo obtener el parámetro CAEPosID")]
    [InlineData("POS", "CAEAPosID", "null", "No se pudo obtener el parámetro CAEAPosID")]
    [InlineData("Parametros", "FE_USUARIO", "''", "No se pudo obtener el parámetro UserFacturante")]
    [InlineData("Parametros", "FE_CONTRASEÑA", "' '", "No se pudo obtener el parámetro PassFacturante")]
    [InlineData("Parametros", "FE_PATH_FIRMADOR", "''", "No se pudo obtener el parámetro URL_WS")]
    [InlineData("Parametros", "FE_TIMEOUT_PING", "0", "El parámetro TimeOutPing debe ser mayor a 0")]
    [InlineData("Parametros", "FE_TIMEOUT_FACTURACION", "-1", "El parámetro TimeOutFacturacion debe ser mayor a 0")]
    [InlineData("Parametros", "FE_TIEMPO_CONTINGENCIA", "0", "El parámetro TiempoEnContingencia debe ser mayor a 0")]
    [InlineData("Parametros", "FE_RECARGO_FACTURA_COMO_ITEM", "'quizás'", "No se pudo obtener el parámetro Recargo como Item")]
    public void Configurar_ParametroFaltanteOInvalido_DaBusinessException(string seccion, string clave, string valor, string mensaje)
    {
        // Entorno.Firmador only builds the signer through HostPOS.CrearFirmador, so the checks
        // must fail while the signer is built, before anything is signed.
        var error = Assert.Throws<BusinessException>(() => entorno.Firmador(c => c[seccion][clave] = JToken.Parse(valor)));
        Assert.Contains(mensaje, error.Message);
    }

    /// <summary>
    /// Invoice B comes from example/factura.json and invoice A from NuevaFactura with a client
    /// CUIT, both signed by the same signer. The two should differ only in the CFE type, 5006
    /// against 5001.
    /// </summary>
    [Fact]
    public void FirmarFactura_EnLinea_ClaseByClaseA()
    {
        var facturaB = Newtonsoft.Json.JsonConvert.DeserializeObject<FacturaSelectionData>(System.IO.File.ReadAllText(System.IO.Path.Combine(Entorno.Raiz, "example", "factura.json")));
        var firmador = entorno.Firmador();

        var retornoB = entorno.Firmar(firmador, facturaB);
        var retornoA = entorno.Firmar(firmador, entorno.NuevaFactura("30-50001234-7"));

        Assert.Equal((5006, EstadoCFE.Procesado, "00003"), (retornoB.TipoCFE, retornoB.Estado, retornoB.Serie));
        Assert.Equal((5001, EstadoCFE.Procesado, "00003"), (retornoA.TipoCFE, retornoA.Estado, retornoA.Serie));
        Assert.Equal(14, retornoB.NumeroAutorizacionCAE.ToString().Length);
        Assert.Equal(DateTime.Today.AddDays(10), retornoB.Vencimiento_CAE);
        var qr = Entorno.Qr(retornoB.URL_QR);
        // Online signing must put "E" as tipoCodAut in the QR, against "A" for a CAEA signature in
        // the contingency test, with codAut equal to the returned authorization number.
        Assert.Equal((2900.02, "E", retornoB.NumeroAutorizacionCAE), ((double)qr["importe"], (string)qr["tipoCodAut"], (long)qr["codAut"]));
        Assert.Equal(4, entorno.Valor("SELECT COUNT(*) FROM Facturante_Contingency_Data WHERE POSId=5 AND AuthorizationCode_Current IS NOT NULL"));
        // The response log file is named by today's date as MM_dd_yyyy, the same pattern
        // RequestEnviado uses for the request log.
        Assert.Contains(facturaB.ID.ToString(), System.IO.File.ReadAllText(@"C:\iPoint_Files\Logs\Facturante\" + $"Facturante_Response_{DateTime.Today:MM_dd_yyyy}.txt"));
    }

    [Fact]
    public void FirmarFactura_ArmaElRequestDesdeLaFactura()
    {
        // Client 77 gives the request a receiver mail. The ID is fixed, so this insert runs only
        // once for each fresh database.
        entorno.Valor("INSERT INTO Cliente (ID_Cliente, Email) VALUES (77, 'compras@sur.com.ar')");
        var factura = entorno.NuevaFactura();
        factura.IDCliente = 77;
        factura.RecargoConSigno = 100m;
        factura.Lineas[0].ImpuestoInterno = 8m;
        factura.Lineas[0].Impuesto = 29m;
        factura.Lineas[0].DescuentoUsuarioYPromoReglas = 10m;
        factura.DescuentoTotalPorcentajeSinConsiderarVales = 10;
        factura.MediosPago.Add(new FacturaSelectionData.MedioPagoSelectionData { TipoMedioPago = TipoMPago.Tarjeta, MonedaSimbolo = "$", Monto = 910m, TarjetaNombre = "VISA", TarjetaCreditoCuotas = 3 });
        // A second invoice with the same 100 surcharge, signed with FE_RECARGO_FACTURA_COMO_ITEM
        // set to true, so the two ways of sending the surcharge can be compared.
        var comoItem = entorno.NuevaFactura();
        comoItem.RecargoConSigno = 100m;

        var retorno = entorno.Firmar(entorno.Firmador(), factura);
        entorno.Firmar(entorno.Firmador(c => c["Parametros"]["FE_RECARGO_FACTURA_COMO_ITEM"] = true), comoItem);

        var request = Entorno.RequestEnviado(factura.ID);
        var header = request["header"];
        // The expected discount of 19 is the line discount of 10 combined with the total discount
        // of 10, applied one after the other: 100 - (100-10)*(100-10)/100 = 100 - 81 = 19.
        Assert.Equal((7, 19.0), ((int)request["items"][0]["vat"], (double)request["items"][0]["modifications"][0]["Amount"]));
        Assert.Contains(header["modifications"], m => (string)m["Reason"] == "Recargo" && (double)m["Amount"] == 100 && (int)m["Type"] == 2);
        // The tribute amount of 80 matches ImpuestoInterno of 8 percent on the 1000 line.
        Assert.Equal((29, 80.0), ((int)header["tributes"][0]["tributeId"], (double)header["tributes"][0]["amount"]));
        Assert.Contains("Pago Tarjeta: $ 910 VISA 3 Cuota/s", (string)header["detail"]["comments"]);
        // The receiver's mail must come from the Cliente row for IDCliente 77.
        Assert.Equal(("compras@sur.com.ar", 2), ((string)header["receiver"]["Mails"][0]["Mail"], (int)header["settings"]["deliveryDetails"]["Method"][0]["DeliveryMethod"]));
        Assert.Equal(910.01, (double)Entorno.Qr(retorno.URL_QR)["importe"]);
        Assert.Contains(Entorno.RequestEnviado(comoItem.ID)["items"], i => (string)i["description"] == "Recargo" && (double)i["price"]["unitprice"] == 100);
    }

    [Fact]
    public void FirmarNotaDeCredito_AsociadaASuFacturaConElReceptorDeLaOriginal()
    {
        var firmador = entorno.Firmador();
        var facturaA = entorno.NuevaFactura("30-50001234-7");
        var retornoFactura = entorno.Firmar(firmador, facturaA);
        // Note A copies the CUIT of invoice A, points to it through FacturaAnulacion and carries
        // its returned number. Note B has no original invoice, so it cannot take a fiscal
        // association.
        var notaA = entorno.NuevaFactura();
        notaA.NumRegImpositivo = facturaA.NumRegImpositivo;
        notaA.TipoDocumentoEsDevolucion = true;
        notaA.FacturaAnulacion = facturaA;
        notaA.FacturaAnulacionNumeroInterno = long.Parse(retornoFactura.Numero);
        var notaB = entorno.NuevaFactura();
        notaB.TipoDocumentoEsDevolucion = true;

        var retornoA = entorno.Firmar(firmador, notaA);
        var retornoB = entorno.Firmar(firmador, notaB);

        Assert.Equal((5003, EstadoCFE.Procesado), (retornoA.TipoCFE, retornoA.Estado));
        Assert.Equal("80", (string)Entorno.Qr(retornoA.URL_QR)["tipoDocRec"]);
        var asociacion = Entorno.RequestEnviado(notaA.ID)["header"]["fiscalAssociations"][0];
        // The fiscal association must carry prefix 3, document type 1 and the original's number,
        // which is parsed from the string Numero of its return.
        Assert.Equal((3, 1, int.Parse(retornoFactura.Numero)), ((int)asociacion["PosPrefix"], (int)asociacion["DocumentType"], (int)asociacion["Number"]));
        Assert.Equal((5008, EstadoCFE.Procesado), (retornoB.TipoCFE, retornoB.Estado));
        // Without an original invoice, note B is linked only through an other-association named
        // "Devolución".
        Assert.Contains(Entorno.RequestEnviado(notaB.ID)["header"]["otherAssociations"], a => (string)a["Name"] == "Devolución");
    }

    [Fact]
    public void FirmarEnContingencia_SinPing_FirmaPorCAEAYSaleAlVolverLaConexion()
    {
        // Signs online first, so a token and the CAEA data exist before contingency and the
        // starting CAEA number can be read.
        entorno.FirmarEnLinea();
        long ultimo = UltimoNumeroCAEA();
        var factura = entorno.NuevaFactura();
        (factura.Cliente, factura.ClienteTipoDocIdentidad, factura.ClienteNroDocumento) = ("Juan Pérez", "CUIL", "20-12345678-9");

        // FirmadorSinRed pings a host under the reserved .invalid domain, which never resolves, so
        // the token cannot be obtained and the invoice is signed by CAEA.
        var retorno = entorno.Firmar(entorno.FirmadorSinRed(), factura);

        // A CAEA signature must take the next number: if the last used was 40, this one is "41"
        // and LastNumber becomes 41. The invoice is left Pendiente with series "00005".
        Assert.Equal((5106, EstadoCFE.Pendiente, "00005", (ultimo + 1).ToString()), (retorno.TipoCFE, retorno.Estado, retorno.Serie, retorno.Numero));
        var qr = Entorno.Qr(retorno.URL_QR);
        Assert.Equal(("A", 5L, "86"), ((string)qr["tipoCodAut"], (long)qr["ptoVta"], (string)qr["tipoDocRec"]));
        Assert.Equal(ultimo + 1, UltimoNumeroCAEA());
        Assert.Equal((int)EstadoCFE.Pendiente, Pendiente(factura.ID));
        Assert.StartsWith("E1 - Error al obtener el Token", (string)Pendiente(factura.ID, "Mensaje"));
        // This is the only test that enters contingency through a failed ping. The entry audit
        // count is therefore exactly 1, with no baseline taken.
        Assert.Equal(1, entorno.Valor("SELECT COUNT(*) FROM AUDIT_LOG WHERE AUDIT_TYPE='ENTRADA_EN_CONTINGENCIA'"));

        // Dentro de FE_TIEMPO_CONTINGENCIA sigue en contingencia aunque haya conexión; pasado, vuelve a CAE
        Assert.Equal(5106, entorno.Firmar(entorno.Firmador(), entorno.NuevaFactura()).TipoCFE);
        // The wait must be longer than FE_TIEMPO_CONTINGENCIA in example/settings.json. The next
        // signature then returns to CAE and logs one exit, clearing the static contingency state
        // other tests share.
        Thread.Sleep(TimeSpan.FromSeconds(61));
        Assert.Equal(5006, entorno.Firmar(entorno.Firmador(), entorno.NuevaFactura()).TipoCFE);
        Assert.Equal(1, entorno.Valor("SELECT COUNT(*) FROM AUDIT_LOG WHERE AUDIT_TYPE='SALIDA_CONTINGENCIA'"));
    }

    [Fact]
    public void FirmarFactura_ApiRechazaElDocumentoTrasElToken_FirmaPorCAEA()
    {
        entorno.FirmarEnLinea();
        long ultimo = UltimoNumeroCAEA();
        // A baseline of entries, because a rejection after the token must sign by CAEA without
        // logging an entry into contingency.
        object entradas = entorno.Valor("SELECT COUNT(*) FROM AUDIT_LOG WHERE AUDIT_TYPE='ENTRADA_EN_CONTINGENCIA'");
        var factura = entorno.NuevaFactura();

        // FirmadorRechazado points to ApiAjena, which did not issue the token stored by
        // FirmarEnLinea, so the error is E2 rather than the E1 of a failed token.
        var retorno = entorno.Firmar(entorno.FirmadorRechazado(), factura);

        Assert.Equal((5106, EstadoCFE.Pendiente, (ultimo + 1).ToString()), (retorno.TipoCFE, retorno.Estado, retorno.Numero));
        Assert.StartsWith("E2 - Error al intentar firmar por CAE", (string)Pendiente(factura.ID, "Mensaje"));
        Assert.Equal(entradas, entorno.Valor("SELECT COUNT(*) FROM AUDIT_LOG WHERE AUDIT_TYPE='ENTRADA_EN_CONTINGENCIA'"));
    }

    [Fact]
    public void FirmarFactura_YaExisteEnFacturante_DevuelveElComprobanteQueFacturanteTiene()
    {
        var firmador = entorno.Firmador();
        var factura = entorno.NuevaFactura();
        var primero = entorno.Firmar(firmador, factura);

        // The same invoice is signed a second time. In HostPOS.Firmar the IF NOT EXISTS guards
        // skip the Documento insert and turn the CFE_DATA write into an update. Facturante already
        // holds the document, so its voucher must come back unchanged.
        var segundo = entorno.Firmar(firmador, factura);

        Assert.Equal((primero.Serie, primero.Numero, primero.NumeroAutorizacionCAE, EstadoCFE.Procesado), (segundo.Serie, segundo.Numero, segundo.NumeroAutorizacionCAE, segundo.Estado));
    }

    [Fact]
    public void EnvioFacturasPendientes_EnviaYMarcaProcesadas()
    {
        var yaAutorizada = entorno.NuevaFactura();
        entorno.Firmar(entorno.Firmador(), yaAutorizada);
        var pendiente = entorno.NuevaFactura();
        // yaAutorizada is first authorized online and then signed again through the rejected API.
        // That leaves it pending even though Facturante already has it, which produces the "ya
        // existe" report.
        var rechazado = entorno.FirmadorRechazado();
        entorno.Firmar(rechazado, pendiente);
        entorno.Firmar(rechazado, yaAutorizada);
        var reportes = new List<string>();

        // A normal signer reaches the API that holds the token, so both pending documents can be
        // sent. Each must end Procesado both in the pending table and in CFE_DATA.
        entorno.Firmador().EnvioFacturasPendientes(reportes.Add);

        Assert.Contains(reportes, r => r.EndsWith($"ID: {pendiente.ID} OK."));
        Assert.Contains(reportes, r => r.EndsWith($"ID: {yaAutorizada.ID} ya existe el se marca como enviado."));
        foreach (var id in new[] { pendiente.ID, yaAutorizada.ID })
            Assert.Equal(((int)EstadoCFE.Procesado, (int)EstadoCFE.Procesado), (Pendiente(id), entorno.Valor($"SELECT Estado FROM CFE_DATA WHERE ID_DOCUMENTO={id}")));
    }

    [Fact]
    public void EnvioFacturasPendientes_OtrasSucursalesSoloConMasDe12Horas()
    {
        entorno.FirmarEnLinea();
        var rechazado = entorno.FirmadorRechazado();
        var vieja = entorno.NuevaFactura();
        var reciente = entorno.NuevaFactura();
        // Both documents belong to branch 2, while the signer's logged branch is taken from the
        // POS in the settings. Only documents older than 12 hours from other branches may be sent.
        vieja.IDSucursal = reciente.IDSucursal = 2;
        entorno.Firmar(rechazado, vieja);
        entorno.Firmar(rechazado, reciente);
        // Backdates the document that HostPOS inserted with GETDATE(), so only this one passes the
        // 12-hour rule.
        entorno.Valor($"UPDATE Documento SET Fecha_Documento='2020-01-01 00:00:00.000' WHERE ID_Documento={vieja.ID}");
        var reportes = new List<string>();

        entorno.Firmador().EnvioFacturasPendientes(reportes.Add);

        Assert.Equal(((int)EstadoCFE.Procesado, (int)EstadoCFE.Pendiente), (Pendiente(vieja.ID), Pendiente(reciente.ID)));
        Assert.DoesNotContain(reportes, r => r.Contains(reciente.ID.ToString()));
    }

    [Fact]
    public void EnvioFacturasPendientes_SinToken_ReportaElErrorYTermina()
    {
        var reportes = new List<string>();

        // With no network the token fails. The test expects exactly two reports, the second
        // carrying the ping failure, and no attempt to send any document.
        entorno.FirmadorSinRed().EnvioFacturasPendientes(reportes.Add);

        Assert.Equal(2, reportes.Count);
        Assert.Contains("Error al obtener el Token. Ping falló", reportes[1]);
    }

    [Fact]
    public void GetCantidadFacturasPendientes_CuentaLasPendientes()
    {
        entorno.FirmarEnLinea();
        var firmador = entorno.FirmadorRechazado();
        // The count is taken before signing because other tests leave pending documents in the
        // shared database. Only the two added here are checked.
        int antes = firmador.GetCantidadFacturasPendientes();

        entorno.Firmar(firmador, entorno.NuevaFactura());
        entorno.Firmar(firmador, entorno.NuevaFactura());

        Assert.Equal(antes + 2, firmador.GetCantidadFacturasPendientes());
    }

    [Fact]
    public void DeleteFactura_BorraLaPendienteYFirmarDeNuevoDevuelveSuNumeroCAEA()
    {
        entorno.FirmarEnLinea();
        var firmador = entorno.FirmadorRechazado();
        var borrada = entorno.NuevaFactura();
        var refirmada = entorno.NuevaFactura();
        entorno.Firmar(firmador, borrada);
        var primera = entorno.Firmar(firmador, refirmada);
        long ultimo = UltimoNumeroCAEA();

        // Deleting the pending row of borrada must not touch refirmada. Signing refirmada again
        // must reuse its first CAEA number and leave LastNumber where it was.
        firmador.DeleteFactura(borrada.ID, true);
        var segunda = entorno.Firmar(firmador, refirmada);

        // Null means the pending row is gone, because ExecuteScalar gives null when no row
        // matches.
        Assert.Null(Pendiente(borrada.ID));
        Assert.Equal(primera.Numero, segunda.Numero);
        Assert.Equal(ultimo, UltimoNumeroCAEA());
    }

    [Fact]
    public void UpdateEstadoFactura_MarcaProcesadoEnAmbasTablas()
    {
        entorno.FirmarEnLinea();
        var factura = entorno.NuevaFactura();
        var firmador = entorno.FirmadorRechazado();
        entorno.Firmar(firmador, factura);

        firmador.UpdateEstadoFactura(factura.ID);

        Assert.Equal(((int)EstadoCFE.Procesado, (int)EstadoCFE.Procesado), (Pendiente(factura.ID), entorno.Valor($"SELECT Estado FROM CFE_DATA WHERE ID_DOCUMENTO={factura.ID}")));
    }

    [Fact]
    public void GetMailCliente_DevuelveElMailValidoOVacio()
    {
        // One valid mail, then rows that must all give "": one with ñ, one with a trailing dot,
        // one without an at sign and one NULL. IDs 0 and 999 have no row at all.
        entorno.Valor("INSERT INTO Cliente (ID_Cliente, Email) VALUES (1, 'ana@correo.com.ar'), (2, 'ñandu@correo.com'), (3, 'ana@correo.com.'), (4, 'sin arroba'), (5, NULL)");
        var firmador = entorno.Firmador();

        Assert.Equal("ana@correo.com.ar", firmador.GetMailCliente(1));
        Assert.All(new long[] { 0, 2, 3, 4, 5, 999 }, id => Assert.Equal("", firmador.GetMailCliente(id)));
    }

    [Fact]
    public void Alertas_ReportanPorElCallback()
    {
        var firmador = entorno.Firmador();
        var reportes = new List<string>();

        // The CAE alert must return null and report nothing. The certificate alert reports exactly
        // one message, so the list holds only that text.
        Assert.Null(firmador.MostrarAlertaCAEs(reportes.Add));
        firmador.MostrarAlertaCertificados(reportes.Add);

        Assert.Equal(new[] { "Ninguno de sus certificados electronicos requieren atención" }, reportes);
    }

    [Fact]
    public void FirmarPorCAEA_SinDatosDeContingencia_DaErrorDePrimeraVez()
    {
        entorno.FirmarEnLinea();

        // CAEA point of sale 99 has no contingency data row, so the first CAEA signature for it
        // must fail with a BusinessException.
        var error = Assert.Throws<BusinessException>(() => entorno.Firmar(entorno.FirmadorRechazado(caeaPosId: 99), entorno.NuevaFactura()));

        Assert.Contains("Error al firmar por primera vez un CAE", error.Message);
    }

    [Fact]
    public void FirmarFactura_ARechazadaPorAfip_DaElMensajeDelGobierno()
    {
        var factura = entorno.NuevaFactura();
        // Only NumRegImpositivo is set and ClienteRUT stays null, so the API rejects the voucher.
        // The test expects its REJECTED state and message inside the exception text.
        factura.NumRegImpositivo = "30-50001234-7";

        var error = Assert.Throws<BusinessException>(() => entorno.Firmar(entorno.Firmador(), factura));

        Assert.Contains("Estado: REJECTED. Error: Un comprobante A requiere un receptor identificado por CUIT", error.Message);
    }

    [Fact]
    public void FirmarFactura_DatoQueNoSeConvierte_DaError()
    {
        // Each invoice breaks one value that cannot be converted: tax 19, identity document LE and
        // currency BRL. The currency case goes through the rejected signer, so it is checked on
        // the CAEA path, which needs the data from FirmarEnLinea.
        entorno.FirmarEnLinea();
        var iva = entorno.NuevaFactura();
        iva.Lineas[0].Impuesto = 19m;
        var documento = entorno.NuevaFactura();
        documento.Cliente = "Juan Pérez";
        documento.ClienteTipoDocIdentidad = "LE";
        var moneda = entorno.NuevaFactura();
        moneda.MonedaCodigo = "BRL";

        Assert.Contains("Tipo de Impuesto 19 no esperado", Assert.Throws<BusinessException>(() => entorno.Firmar(entorno.Firmador(), iva)).Message);
        Assert.Contains("Tipo de Documento de Identidad LE no esperado", Assert.Throws<BusinessException>(() => entorno.Firmar(entorno.Firmador(), documento)).Message);
        Assert.Contains("Código de Moneda BRL no esperado", Assert.Throws<BusinessException>(() => entorno.Firmar(entorno.FirmadorRechazado(), moneda)).Message);
    }
}
