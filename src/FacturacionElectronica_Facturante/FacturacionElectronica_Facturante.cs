/*
 * Signs sales invoices and credit notes through the Facturante REST API. When no token can be
 * obtained, or the online call fails in certain ways, it issues the document locally under a CAEA
 * contingency number and queues it to be sent later. FirmarFactura drives the flow: it clears any
 * earlier queued copy, loads the stored CAEA counters and asks getTokenFacturante for a token,
 * then either flushes queued documents and posts the invoice, or hands a built request to
 * CreateAndSaveDocumentCAEA. SQL Server tables hold the queue, the per-POS CAEA counters and audit
 * rows. The token and the contingency entry time are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IPoint.Commons.Interfaces;
using IPoint.Entities;
using IPoint.Commons.Utils;
using IPoint.Commons.Properties;
using IPoint.Commons.Exceptions;
using System.Text;
using System.Net.NetworkInformation;
using System.Net.Mail;
using IPoint.Commons;

namespace FacturacionElectronica_Facturante
{
    /// <summary>
    /// Implements IFirmadorElectronico for one POS, but many interface members here are no-ops that
    /// return null, false or nothing; the working paths are FirmarFactura and the resend of queued
    /// documents. InitDataCAEA overwrites documentTypeCAEA, generalDocumentType, lstLastCAEA and
    /// lastNumberCAEA at the start of each FirmarFactura call, and later steps of that same call
    /// read them back.
    /// </summary>
    public class EFacturaFacturante : IFirmadorElectronico
    {
        #region Propiedades
        /// <summary>
        /// Set to true in the constructor and not changed anywhere else. CreateRequestFirma also
        /// needs a valid customer mail, and observations without the promotional card-return text,
        /// before it asks for e-mail delivery.
        /// </summary>
        private bool enviarMailDesdeFacturante;
        /// <summary>
        /// POS_CAE and POS_CAEA are string forms of the POS ids and are parsed back with int.Parse.
        /// POS_CAE goes into every request header. POS_CAEA replaces it on the contingency path and
        /// keys the Facturante_Contingency_Data rows.
        /// </summary>
        private string POS_CAE { get; set; }
        private string POS_CAEA { get; set; }

        /// <summary>
        /// Datos de conexión
        /// </summary>
        private string ConnectionString { get; set; }

        /// <summary>
        /// URL de los Web Service
        /// </summary>
        private string URL_WS { get; set; }
        /// <summary>
        /// Tiempo tope de espera en un ping
        /// </summary>
        private int TimeOutPing { get; set; }

        /// <summary>
        /// Dirección que se pinguea para chequear la conexión. Si no está parametrizada se usan 8.8.8.8 y 1.1.1.1
        /// </summary>
        private string ReferenciaPing { get; set; }

        /// <summary>
        /// Tiempo tope de espera en la facturación
        /// </summary>
        private int TimeOutFacturacion { get; set; }

        /// <summary>
        /// Tiempo tope de espera en contingencia  POST a la API
        /// </summary>
        private int TimeOutContingencia { get; set; }

        /// <summary>
        /// Usuario de Facturante
        /// </summary>
        private string User { get; set; }

        /// <summary>
        /// Contraseña de Facturante
        /// </summary>
        private string Password { get; set; }
        /// <summary>
        /// Tupo de Documeto CAEA
        /// </summary>
        private int documentTypeCAEA { get; set; }

        /// <summary>
        /// Tipo de comprobante general CAEA
        /// </summary>
        private int generalDocumentType { get; set; }

        /// <summary>
        /// Indica si el recargo se envía como item
        /// </summary>
        private bool recargoComoItemParam { get; set; }

        /// <summary>
        /// Lista de números CAEA disponibles para de todos los Documento Types que la POS tiene
        /// </summary>
        private List<ContingencyDetail> lstLastCAEA { get; set; }

        /// <summary>
        /// El número mas reciente de CAEA de la lista de CAEAs
        /// </summary>
        private ContingencyDetail lastNumberCAEA { get; set; }

        /// <summary>
        /// Posi point a la que pertenece esta instancia del firmador
        /// </summary>
        private IPoint.Entities.POS posiPoint { get; set; }

        /// <summary>
        /// Token actual obtenido de facturante y la fecha en la que se obtuvo
        /// </summary>
        private static Tuple<string, DateTime> Token { get; set; }

        /// <summary>
        /// Booleano que indica si el token está presente y la fecha creada es válida.
        /// Token vigente hasta 12hs después de haberse creado el token
        /// </summary>
        private bool IsCurrentTokenValid => Token?.Item2 >= DateTime.Now.AddHours(-12) && !StringUtils.IsNullOrEmpty(Token.Item1);

        /// <summary>
        /// Static, so every instance in the process shares it. Item1 marks that contingency was
        /// entered and Item2 records when. FirmarFactura sets it when no token is obtained and sets
        /// it back to null after the next token it gets.
        /// </summary>
        private static Tuple<bool, DateTime> EntradaContingencia { get; set; }

        /// <summary>
        /// True while the recorded entry is younger than TimeOutContingencia minutes. Example: an
        /// entry at 10:00 with a value of 15 keeps this true until 10:15. During that window
        /// getTokenFacturante returns an empty token without pinging or calling the API, so each
        /// invoice goes straight to CAEA.
        /// </summary>
        private bool ContinuaEnContingencia { get => EntradaContingencia != null && EntradaContingencia.Item1 && EntradaContingencia.Item2.AddMinutes(TimeOutContingencia) > DateTime.Now; }

        #endregion
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parametros">Parámetros de conexión para cada empresa</param>
        public EFacturaFacturante(Dictionary<string, object> parametros, string connectionString, POS pos)
        {
            // Values that are present but invalid raise BusinessException, and the first catch
            // rethrows it. Anything else goes to the second catch and becomes
            // ErrorDeProgramacionException. That includes a KeyNotFoundException from a missing
            // dictionary key, a failed cast, or a timeout that Convert cannot read as a number.
            // Only the ping reference may be absent.
            try
            {
                ConnectionString = connectionString;
                posiPoint = pos;

                // Both POS ids are required, because the CAE path and the CAEA path post to
                // different points of sale. A null id stops construction here, before any other
                // parameter is read.
                if (!pos.CAEPosID.HasValue || StringUtils.IsNullOrWhiteSpace(pos.CAEPosID.ToString()))
                    throw new BusinessException("Iniciando EFacturaFacturante. INFO:  No se pudo obtener el parámetro CAEPosID", ExceptionType.Business);
                POS_CAE = pos.CAEPosID.ToString();

                if (!pos.CAEAPosID.HasValue || StringUtils.IsNullOrWhiteSpace(pos.CAEAPosID.ToString()))
                    throw new BusinessException("Iniciando EFacturaFacturante. INFO:  No se pudo obtener el parámetro CAEAPosID", ExceptionType.Business);
                POS_CAEA = pos.CAEAPosID.ToString();

                // A missing FE_USUARIO key throws KeyNotFoundException, which the outer catch
                // wraps as ErrorDeProgramacionException. A present but blank value gives the
                // BusinessException below.
                User = (string)parametros[ParametrosCodes.FE_USUARIO];
                if (StringUtils.IsNullOrWhiteSpace(User))
                    throw new BusinessException("No se pudo obtener el parámetro UserFacturante", ExceptionType.Business);

                // The ping and facturación timeouts are in milliseconds, because they go to
                // Ping.Send and WebRequest.Timeout. The contingencia value is in minutes, because
                // ContinuaEnContingencia uses it with AddMinutes. Each of the three must be
                // greater than zero.
                TimeOutPing = Convert.ToInt32(parametros[ParametrosCodes.FE_TIMEOUT_PING]);
                if (!(TimeOutPing > 0))
                    throw new BusinessException("El parámetro TimeOutPing debe ser mayor a 0", ExceptionType.Business);
                // When the key is absent, ReferenciaPing stays null and getTokenFacturante uses
                // its two built-in hosts. When it is present, that single host is pinged for both
                // attempts.
                ReferenciaPing = parametros.ContainsKey(ParametrosCodes.FE_REFERENCIA_PING) ? (string)parametros[ParametrosCodes.FE_REFERENCIA_PING] : null;
                TimeOutFacturacion = Convert.ToInt32(parametros[ParametrosCodes.FE_TIMEOUT_FACTURACION]);
                if (!(TimeOutFacturacion > 0))
                    throw new BusinessException("El parámetro TimeOutFacturacion debe ser mayor a 0", ExceptionType.Business);
                TimeOutContingencia = Convert.ToInt32(parametros[ParametrosCodes.FE_TIEMPO_CONTINGENCIA]);
                if (!(TimeOutContingencia > 0))
                    throw new BusinessException("El parámetro TiempoEnContingencia debe ser mayor a 0", ExceptionType.Business);

                // This inner catch turns every failure, including a missing key or text that
                // Convert.ToBoolean cannot read, into BusinessException. The other parameters fall
                // through to the general catch instead.
                try
                {
                    recargoComoItemParam = Convert.ToBoolean(parametros[ParametrosCodes.FE_RECARGO_FACTURA_COMO_ITEM]);
                }
                catch (Exception)
                {
                    throw new BusinessException("No se pudo obtener el parámetro Recargo como Item ", ExceptionType.Business);
                }

                Password = (string)parametros[ParametrosCodes.FE_CONTRASEÑA];
                if (StringUtils.IsNullOrWhiteSpace(Password))
                    throw new BusinessException("No se pudo obtener el parámetro PassFacturante", ExceptionType.Business);

                // URL_WS is the base address for every call: the token request, signing, replay of
                // queued documents and lookup by external id.
                URL_WS = (string)parametros[ParametrosCodes.FE_PATH_FIRMADOR];
                if (StringUtils.IsNullOrWhiteSpace(URL_WS))
                    throw new BusinessException("No se pudo obtener el parámetro URL_WS. Debe tener el formato ej: http://synctest.facturante.com/", ExceptionType.Business);
                // A trailing slash is added so that endpoint names such as "Token/" and
                // "ElectronicDocument/" can be appended to the base address directly.
                if (!URL_WS.EndsWith("/"))
                    URL_WS += "/";

                enviarMailDesdeFacturante = true;
            }
            catch (BusinessException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw new ErrorDeProgramacionException("Error general al obtener los parámetros de facturación Electrónica: " + e.Message);
            }
        }
        #endregion
        #region Metodos

        /// <summary>
        /// Removes only the queued row for the document. controlarFacturaNoFirmada is not read.
        /// Unlike CheckAndDeleteFacturaPendiente, this leaves the stored CAEA counter unchanged.
        /// </summary>
        public void DeleteFactura(long idDocumento, bool controlarFacturaNoFirmada)
        {
            try
            {
                DeleteFacturaPendienteEnvio(idDocumento);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Returns null unconditionally, so callers never get a minimum date from this signer.
        /// </summary>
        public DateTime? GetMinFechaComprobanteEFacturaSinSincro()
        {
            //Ingreso como contingencia y en contigencia, entonces no hay facturas pendientes de envio a DGI
            return null;
        }

        /// <summary>
        /// Cada una de estas implementaciones no harán nada, salvo todo lo relacionado con contingencia, donde si obtendrán CAEs cuando pinguen a Facturante.
        /// Estos métodos se utilizan cuando ya estan parametrizadas las empresas en Facturante y no en iPoint
        /// </summary>

        public void SolicitarCAES(List<Tuple<int, int>> LstTipoCFE, string ruc, Action<string> ReplicationStatusCallBack = null)
        {
        }
        /// <summary>
        /// Esta funcion borra de la tabla de envíos pendientes una factura
        /// </summary>
        /// <param name="IDDocumento">ID Documento de la tabla Factura</param>
        private bool DeleteFacturaPendienteEnvio(long IDDocumento)
        {
            // Returns true when at least one queued row was deleted.
            // CheckAndDeleteFacturaPendiente uses that result to decide whether a CAEA number is
            // given back.
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                string query = "DELETE FROM dbo.ENVIO_PENDIENE_FACTURANTE  WHERE ID_DOCUMENTO= @idDocument";
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@idDocument", IDDocumento);
                    conn.Open();
                    int cantAffected = cmd.ExecuteNonQuery();
                    return cantAffected != 0;
                }
            }
        }

        /// <summary>
        /// If the invoice was queued by an earlier contingency attempt, its row is removed and the
        /// stored CAEA LastNumber for its type pair goes down by one. That returns the number the
        /// earlier attempt consumed. If nothing was deleted, the counter is left alone.
        /// </summary>
        private void CheckAndDeleteFacturaPendiente(FacturaSelectionData factura)
        {
            if (DeleteFacturaPendienteEnvio(factura.ID))
                DecrementNumberCAEA(GetDocumentType(factura), GetDocumentGeneralType(factura), int.Parse(POS_CAEA));
        }

        /// <summary>
        /// Interfaz IFirmadorElectronico
        /// </summary>
        public RetornoFirmaFactura FirmarFactura(IDocumentoSelectionData documento)
        {
            // Business failures leave as BusinessException unchanged. Any other exception is
            // wrapped into a BusinessException of type Technician that carries the document ID.
            // Such exceptions include a bad cast, a number or expiry that cannot be parsed, or a
            // state with no mapping.
            try
            {
                // Se actualiza la factura que está retonando la FE y se castea
                FacturaSelectionData factura = (FacturaSelectionData)documento;

                ResponseFirmaDocuments responseFirma = null;
                // Order matters here. The queued copy is deleted and its number returned before
                // InitDataCAEA reads the counters, so the values loaded next already include the
                // decrement.
                CheckAndDeleteFacturaPendiente(factura);
                InitDataCAEA(factura);

                // An empty token means contingency. The contingency window may still be active,
                // both pings may have failed, or the token request may have raised a WebException.
                // responseToken.message says which.
                var responseToken = getTokenFacturante(factura.ID);
                string token = responseToken.token;

                if (!StringUtils.IsNullOrWhiteSpace(token))
                {
                    LogHelper.LogFacturacionMessage($"Facturante: Token Obtenido OK");

                    // A token obtained after a contingency period ends that period. The elapsed
                    // time is audited and the shared entry is cleared, so the next failure starts
                    // a fresh window. Example: entering at 09:50:00 and leaving at 11:05:30 logs
                    // Days 0 and "01:15:30".
                    if (EntradaContingencia != null && EntradaContingencia.Item1)
                    {
                        //Si estaba en contingencia y se emite una factura en DNF correctamente, sincronizamos las facturas pendientes de la sucursal
                        var SalidaContingencia = DateTime.Now;
                        var TiempoTotal = SalidaContingencia - EntradaContingencia.Item2;
                        string fTiempoTotal = string.Format("{0:D2}:{1:D2}:{2:D2}", (int)TiempoTotal.TotalHours, TiempoTotal.Minutes, TiempoTotal.Seconds);
                        // Audit failures are ignored, so a problem writing AUDIT_LOG cannot stop
                        // an invoice from being signed.
                        try
                        {
                            AuditFacturanteContingency("SALIDA_CONTINGENCIA", $"Duración contingencia - Días: {TiempoTotal.Days}, Total de tiempo en contingencia (hh:mm:ss): {fTiempoTotal}");
                        }
                        catch { }

                        EntradaContingencia = null;
                    }

                    //Chequear si quedaron pendientes
                    LogHelper.LogFacturacionMessage($"Facturante: Iniciando Sincronización de CAEAs pendientes de Envío");
                    // Up to five queued documents of this branch are resent, each with a 5-second
                    // timeout, before this invoice is signed. A failure here is only logged, and
                    // signing of the current invoice continues.
                    try
                    {
                        EnvioFacturasPendientesInternal(null, token, false);
                        LogHelper.LogFacturacionMessage($"Facturante: Envío de Facturas Pendientes Finalizado");
                    }
                    catch (Exception x)
                    {
                        LogHelper.LogFacturacionMessage($"Facturante: ERROR al enviar las facturas pendientes previo a firmar CAE. " + x.Message);
                        LogHelper.LogBusinesException(new BusinessException("Facturante: ERROR al enviar las facturas pendientes previo a firmar.", x, ExceptionType.Technician),
                                                    $"Facturante: ERROR al enviar las facturas pendientes previo a firmar.");
                    }
                    // Posts the invoice for CAE. FirmarFacturaFacturante may itself fall back to
                    // CAEA, or return a matching document already held by Facturante.
                    responseFirma = FirmarFacturaFacturante(token, factura);
                }
                else
                {
                    // Only the first failure of a window records the entry time. While
                    // ContinuaEnContingencia holds, the original time is kept and the window is
                    // not extended. After it expires, a new failure starts a new window from the
                    // current time.
                    if (!ContinuaEnContingencia)
                    {
                        var entradaEnContingencia = DateTime.Now;
                        EntradaContingencia = new Tuple<bool, DateTime>(true, entradaEnContingencia);
                        try
                        {
                            AuditFacturanteContingency("ENTRADA_EN_CONTINGENCIA", $"Entrada en contingencia a las:  {entradaEnContingencia.ToString("HH:mm:ss")}");
                        }
                        catch { }

                        
                    }
                    //Firmar por CAEA
                    LogHelper.LogFacturacionMessage($"Facturante: ERROR AL OBTENER TOKEN");
                    // The request is built without a token and with requestCAE false. A credit
                    // note therefore keeps the receiver from the local invoice, not the one on the
                    // authorized original.
                    RequestFirma reqFirma = CreateRequestFirma(factura, false, false, null, recargoComoItemParam);
                    responseFirma = CreateAndSaveDocumentCAEA(new List<RequestFirma> { reqFirma }, factura, $"E1 - Error al obtener el Token: " + responseToken.message);
                }

                // Every field read below comes from the first document, so a reply without
                // documents is reported as a communication failure.
                if (StringUtils.IsEmpty(responseFirma.documents))
                    throw new BusinessException($"Error al firmar el documento ID:{factura.ID}. La API retorno vacío", ExceptionType.Communication);

                int TipoCFE = 0;
                // CAEA is tested first because the text "CAEA" also contains "CAE". A mode that
                // contains neither is left as returned, matches no branch below, and leaves
                // TipoCFE at 0.
                string NATIONAL_AUTHORIZATION_MODE = responseFirma.documents.First().fiscalData.fiscalAuthorizationMode;
                //Check de estados
                int generalDocType = GetDocumentGeneralType(factura);
                int docType = GetDocumentType(factura);

                if (NATIONAL_AUTHORIZATION_MODE.Contains("CAEA"))
                    NATIONAL_AUTHORIZATION_MODE = "CAEA";
                else if (NATIONAL_AUTHORIZATION_MODE.Contains("CAE"))
                    NATIONAL_AUTHORIZATION_MODE = "CAE";

                // TipoCFE combines the mode with docType (1 with a tax registration number, 3
                // without) and generalDocType (2 for returns, 1 otherwise). Example: a CAEA credit
                // note to a customer without a tax number has docType 3 and generalDocType 2,
                // which gives 5108. The same document under CAE gives 5008.
                if (NATIONAL_AUTHORIZATION_MODE.Equals("CAE") && docType == 1 && generalDocType == 1)
                    TipoCFE = 5001;
                else if (NATIONAL_AUTHORIZATION_MODE.Equals("CAE") && docType == 1 && generalDocType == 2)
                    TipoCFE = 5003;
                else if (NATIONAL_AUTHORIZATION_MODE.Equals("CAE") && docType == 3 && generalDocType == 1)
                    TipoCFE = 5006;
                else if (NATIONAL_AUTHORIZATION_MODE.Equals("CAE") && docType == 3 && generalDocType == 2)
                    TipoCFE = 5008;
                else if (NATIONAL_AUTHORIZATION_MODE.Equals("CAEA") && docType == 1 && generalDocType == 1)
                    TipoCFE = 5101;
                else if (NATIONAL_AUTHORIZATION_MODE.Equals("CAEA") && docType == 1 && generalDocType == 2)
                    TipoCFE = 5103;
                else if (NATIONAL_AUTHORIZATION_MODE.Equals("CAEA") && docType == 3 && generalDocType == 1)
                    TipoCFE = 5106;
                else if (NATIONAL_AUTHORIZATION_MODE.Equals("CAEA") && docType == 3 && generalDocType == 2)
                    TipoCFE = 5108;

                // Serie and Numero are split out of fiscalData.fullNumber. A null fullNumber
                // yields Serie "" and Numero "0", which is the case handled next. The duplicate
                // lookup in FirmarFacturaFacturante can return such a document, because that path
                // does not check fullNumber.
                string numero = responseFirma.documents.First().fiscalData.Numero;
                string serie = responseFirma.documents.First().fiscalData.Serie;
                // AUT_PEND and PENDIENTE_AUTORIZACION mark a document that has no number yet.
                // Vencimiento_CAE stays null and NumeroAutorizacionCAE stays 0, because there is
                // no authorization code to parse.
                if (numero == "0" && serie == "")
                {
                    //Es un CAEA pendiente de autorizacion por lo que se retorna factura en estado Pendiente a Autorizar
                    return new RetornoFirmaFactura()
                    {
                        Serie = "AUT_PEND",
                        Numero = "0",
                        CodSeguridad = "PENDIENTE_AUTORIZACION",
                        URL_QR = responseFirma.documents.First().accessData.fiscalQrUrl,
                        Fin_CAE = 0,
                        Inicio_CAE = 0,
                        XML_GENERADO = null,
                        NumeroAutorizacionCAE = 0,
                        Hora_Firmado = DateTime.Now,
                        Vencimiento_CAE = null,
                        TipoCFE = TipoCFE,
                        Estado = responseFirma.pendienteEnvio != null ? EstadoCFE.Pendiente : ConvertToIPointEstado(responseFirma.documents.First().state.id)
                    };
                }

                // NumeroAutorizacionCAE needs a numeric authorization code, and Vencimiento_CAE
                // needs a date string that DateTime.Parse accepts under the current culture. A
                // failure in either is wrapped by the catch below. Estado is Pendiente whenever
                // pendienteEnvio is set, as it is for CAEA documents issued locally; otherwise the
                // API state id is mapped.
                return new RetornoFirmaFactura()
                {
                    Serie = responseFirma.documents.First().fiscalData.Serie,
                    Numero = responseFirma.documents.First().fiscalData.Numero,
                    CodSeguridad = responseFirma.documents.First().fiscalData.nationalAuthorizationCode,
                    URL_QR = responseFirma.documents.First().accessData.fiscalQrUrl,
                    Fin_CAE = 0,
                    Inicio_CAE = 0,
                    XML_GENERADO = null,
                    NumeroAutorizacionCAE = long.Parse(responseFirma.documents.First().fiscalData.nationalAuthorizationCode),
                    Hora_Firmado = DateTime.Now,
                    Vencimiento_CAE = DateTime.Parse(responseFirma.documents.First().fiscalData.nationalAuthorizationCodeExpires),
                    TipoCFE = TipoCFE,
                    Estado = responseFirma.pendienteEnvio != null ? EstadoCFE.Pendiente : ConvertToIPointEstado(responseFirma.documents.First().state.id)
                };
            }
            catch (BusinessException)
            {
                throw;
            }
            catch (Exception e) when (!(e is BusinessException))
            {
                throw new BusinessException($"No se pudo firmar el documento {documento.ID} - {e.Message}", e, ExceptionType.Technician);
            }
        }

        /// <summary>
        /// Inicializa los datos utilizados como información para CAEA
        /// </summary>
        /// <param name="factura"></param>
        private void InitDataCAEA(FacturaSelectionData factura)
        {
            // Loads every stored CAEA counter for POS_CAEA and picks the one matching this
            // invoice's type pair. lastNumberCAEA stays null when no row exists for that pair, and
            // that later stops CreateAndSaveDocumentCAEA. The whole list is also sent as
            // contingencyDetail in every request built for this invoice.
            documentTypeCAEA = GetDocumentType(factura);
            generalDocumentType = GetDocumentGeneralType(factura);

            //Lista de números ultimos enviados pero que están pendientes de sincronizar con DGI. Quedan ordenados porque en el SP se ordena por el prefix de la POS
            //Esta secuencia de números, pertenece a este PDV
            lstLastCAEA = GetLastNumberCAEA(int.Parse(POS_CAEA));
            //Next AFIP Number
            lastNumberCAEA = !StringUtils.IsEmpty(lstLastCAEA) ? lstLastCAEA.Where(x => x.documentType == documentTypeCAEA && x.generalDocumentType == generalDocumentType).FirstOrDefault() : null;
        }

        /// <summary>
        /// https://support.microsoft.com/en-us/help/555951/how-to-ping-an-ip-address-in-visual-c
        /// </summary>
        /// <param name="nameOrAddress"></param>
        /// <returns></returns>
        public static bool PingHost(string nameOrAddress, int timeout)
        {
            // Returns true only for an IPStatus.Success reply within the timeout, given in
            // milliseconds. A PingException gives false, while other exceptions, such as one for
            // an invalid argument, propagate. The Ping object is disposed in finally on every
            // path.
            bool pingable = false;
            Ping pinger = null;

            try
            {
                pinger = new Ping();
                PingReply reply = pinger.Send(nameOrAddress, timeout);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                // Discard PingExceptions and return false;
            }
            finally
            {
                if (pinger != null)
                {
                    pinger.Dispose();
                }
            }

            return pingable;
        }

        /// <summary>
        /// Checks in this order: active contingency window, reachability by ping, cached token,
        /// then a new token request. A ping is made even when a cached token will be reused. A
        /// WebException becomes an empty token plus the error text. Other exceptions are logged and
        /// rethrown.
        /// </summary>
        public ResponseToken getTokenFacturante(long? idFactura)
        {
            LogHelper.LogFacturacionMessage($"Facturante: Iniciando obtención de TOKEN");

            if (ContinuaEnContingencia)
            {
                LogHelper.LogFacturacionMessage($"Facturante: Continúa en contingencia, no se retornará TOKEN");
                return new ResponseToken { token = "", message = "Continua en contingencia" };
            }

            // With no configured reference, the two built-in hosts are tried in turn. With one
            // configured, that same host is pinged twice. Failing both returns an empty token and
            // leaves EntradaContingencia to FirmarFactura.
            string primeraReferencia = ReferenciaPing ?? "8.8.8.8";
            string segundaReferencia = ReferenciaPing ?? "1.1.1.1";

            if (!PingHost(primeraReferencia, TimeOutPing))
            {
                if (!PingHost(segundaReferencia, TimeOutPing))
                {
                    return new ResponseToken { token = "", message = $"Ping falló. Timeout: {TimeOutPing} ms. ID Factura: {idFactura}" };
                }
            }

            LogHelper.LogFacturacionMessage($"Chequeo Conexión Internet OK");

            if (IsCurrentTokenValid)
            {
                LogHelper.LogFacturacionMessage($"Facturante: Se retorna TOKEN almacenado");
                return new ResponseToken { token = Token.Item1, message = "Ok" };
            }

            AuthFacturante objAuthFacturante = new AuthFacturante
            {
                Username = User,
                Password = Password,
                CountryId = 1
            };
            //Token
            //POST: https://demo.facturante.com/api/Token
            //BODY: { "Username": "FUsername", "Password": "xxx", "CountryId": 1 }
            try
            {
                LogHelper.LogFacturacionMessage($"Facturante: Obtención de TOKEN remoto");
                // The token request has a fixed 10-second timeout, independent of
                // TimeOutFacturacion, and posts the credentials as JSON with CountryId 1.
                WebRequest request = WebRequest.Create(StringUtils.FormatString("{0}Token/", URL_WS));
                request.ContentType = "application/json";
                request.Method = "POST";
                request.Timeout = 10000; //10 segundos
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    string json = JsonConvert.SerializeObject(objAuthFacturante);

                    streamWriter.Write(json);
                }
                var httpResponse = (HttpWebResponse)request.GetResponse();
                string result;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }
                // The token is read from response.token in the reply. A missing token property
                // gives null; that null is cached, IsCurrentTokenValid rejects it, and the caller
                // goes to CAEA. A missing response object, or a body that is not JSON, throws and
                // is rethrown by the general catch.
                var responseToken = (string)JObject.Parse(result)["response"]["token"];

                var timestampToken = DateTime.Now;

                try
                {
                    AuditFacturanteContingency("OBTENCION_TOKEN", "Token correctamente obtenido.");
                }
                catch { }

                // The timestamp is taken after a successful reply and starts the 12-hour validity
                // used by IsCurrentTokenValid. Token is static, so other instances reuse it.
                Token = new Tuple<string, DateTime>(responseToken, timestampToken);
                return new ResponseToken { token = responseToken, message = "OK" };
            }
            catch (WebException webEx)
            {
                // For HTTP 400 whose errors contain no code 500, GetErrorExceptionWeb throws. That
                // exception is raised inside this catch block, so the general catch below does not
                // handle it and it reaches the caller instead of an empty token.
                string error = GetErrorExceptionWeb(webEx, idFactura);
                try
                {
                    AuditFacturanteContingency("TIME_OUT_TOKEN", $"No se logró obtener token. Error: {error}");
                }catch { }

                return new ResponseToken { token = "", message = error };
            }
            catch (Exception ex)
            {
                LogHelper.LogFacturacionMessage($"Facturante: ERROR GENERAL EX: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Writes one AUDIT_LOG row per contingency or token event. Sucursal and empresa default to
        /// 0, not NULL, when no application context is logged in. The message is cut to 500
        /// characters. Every caller in this class wraps the call in an empty catch.
        /// </summary>
        private void AuditFacturanteContingency(string evento, string mensaje)
        {
            long? ID_SUCURSAL = 0;
            long? ID_POS = posiPoint.ID;
            long? ID_EMPRESA = 0;

            string appLogged = ApplicationHelper.GetCurrentApplication().ToString();
            string appVersion = ApplicationHelper.GetApplicationVersion();
            string windowsUser = Environment.UserName;
            string machineName = Environment.MachineName;
            bool TsSession = false;

            // The logged branch and company replace the zero defaults only when a current
            // application exists and returns them.
            if (ApplicationHelper.ISCurrentApplicationNotNull())
            {
                if (ApplicationHelper.GetLoggedSucursalID() != null)
                    ID_SUCURSAL = ApplicationHelper.GetLoggedSucursalID().ID;
                if (ApplicationHelper.GetLoggedEmpresaID() != null)
                    ID_EMPRESA = ApplicationHelper.GetLoggedEmpresaID().ID;
            }

            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                string query = "INSERT INTO [dbo].[AUDIT_LOG] ([AUDIT_TYPE], [ID_EMPRESA], [ID_SUCURSAL], [ID_POS], [APP_ID], [App_VER], [WIN_USR], [WIN_PC], [TS_SESSION], "
                            + "[OBSERVACIONES]) VALUES (@auditType, @idEmpresa, @idSucursal, @idPos, @appId, @appVer, @winUsr, @winPc, @tsSession, @observaciones)";
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@auditType", evento);
                    cmd.Parameters.AddWithValue("@idEmpresa", (ID_EMPRESA ?? (object)DBNull.Value));
                    cmd.Parameters.AddWithValue("@idSucursal", (ID_SUCURSAL ?? (object)DBNull.Value));
                    cmd.Parameters.AddWithValue("@idPos", (ID_POS ?? (object)DBNull.Value));
                    cmd.Parameters.AddWithValue("@appId", appLogged);
                    cmd.Parameters.AddWithValue("@appVer", appVersion);
                    cmd.Parameters.AddWithValue("@winUsr", windowsUser);
                    cmd.Parameters.AddWithValue("@winPc", machineName);
                    cmd.Parameters.AddWithValue("@tsSession", TsSession);
                    cmd.Parameters.AddWithValue("@observaciones", mensaje != null ? StringUtils.LimitMaxLength(mensaje, 500, true) : (object)null);

                    conn.Open();
                    var x = cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// No se utiliza con Facturante, retorna null.
        /// </summary>
        /// <returns>null</returns>
        public RetornoPrintFactura GetSiguienteNumeroCFE(IFactura factura)
        {
            // Opens no connection. The SqlConnection is only constructed and disposed, and null is
            // returned for every invoice.
            using (var cnn = new SqlConnection(ConnectionString))
            {
                return null;
            }
        }

        /// <summary>
        /// Without a token it fetches one itself, as EnvioFacturasPendientes requires. If none is
        /// obtained, it reports through the callback and returns without sending anything. With
        /// includeOtherSucursales false the batch is capped at five rows with a 5-second timeout
        /// per request. The full run has no cap and allows 60 seconds per request.
        /// </summary>
        private void EnvioFacturasPendientesInternal(Action<string> ReplicationStatusCallBack, string token, bool includeOtherSucursales)
        {
            if (StringUtils.IsNullOrEmpty(token))
            {
                ReplicationStatusCallBack?.Invoke($"{DateTime.Now:dd/MM/yyyy} - Obteniendo Token");
                //En este caso el método es llamado desde el Resguardar
                ResponseToken responseToken = getTokenFacturante(null);
                token = responseToken.token;
                if (StringUtils.IsNullOrWhiteSpace(token))
                {
                    ReplicationStatusCallBack?.Invoke($"{DateTime.Now:dd/MM/yyyy} - Error al obtener el Token. {responseToken.message}");
                    return;
                }
                ReplicationStatusCallBack?.Invoke($"{DateTime.Now:dd/MM/yyyy} - Token obtenido OK");
            }

            LogHelper.LogFacturacionMessage($"Facturante: Obteniendo GetDocumentosPendientesASincronizar");
            List<ENVIO_PENDIENE_FACTURANTE> lstPendingSinchro = GetDocumentosPendientesASincronizar(includeOtherSucursales);
            LogHelper.LogFacturacionMessage($"Facturante: Obtenidas {lstPendingSinchro.Count()} facturas a sincronizar");

            if(!includeOtherSucursales && lstPendingSinchro.Count > 5)
            {
                LogHelper.LogFacturacionMessage($"Facturante: Se enviarán solo 5 facturas para optimizar los tiempos de la firma actual");
                // Take(5) keeps the first five rows in the order the query returned them; the rest
                // stay Pendiente for a later call.
                lstPendingSinchro = lstPendingSinchro.Take(5).ToList();
            }

            int timeOut = includeOtherSucursales ? 60000 : 5000;

            // Each row is sent independently. A normal success or the -99999 duplicate marker both
            // mark it Procesado through UpdateEstadoFactura. Any exception is passed only to the
            // callback, and the row stays Pendiente for a later run. When the callback is null, as
            // in FirmarFactura, these errors leave no trace here.
            foreach (var sinchro in lstPendingSinchro)
            {
                try
                {
                    ReplicationStatusCallBack?.Invoke($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} - Enviando factura ID: {sinchro.ID_Documento}");
                    ResponseFirmaDocuments afip = RequestAPI(sinchro, token, timeOut);
                    if(afip.pendienteEnvio == -99999)
                        ReplicationStatusCallBack?.Invoke($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} - ID: {sinchro.ID_Documento} ya existe el se marca como enviado.");
                    else
                    {
                        ReplicationStatusCallBack?.Invoke($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} - ID: {sinchro.ID_Documento} OK.");
                    }
                    //Procesado OK
                    UpdateEstadoFactura(sinchro.ID_Documento);
                }
                catch (Exception x)
                {
                    ReplicationStatusCallBack?.Invoke(StringUtils.FormatString("Error al sinctonizar factura ID {0}. {1}", sinchro.ID_Documento, x.Message));
                }
            }
        }

        /// <summary>
        /// Envía las facturas pendientes de todas las sucursales.
        /// </summary>
        public void EnvioFacturasPendientes(Action<string> ReplicationStatusCallBack = null)
        {
            // Passes no token, so one is fetched. Also includes pending documents of other
            // branches that were issued more than half a day ago.
            EnvioFacturasPendientesInternal(ReplicationStatusCallBack, null, true);
        }

        /// <summary>
        /// Replays the JSON stored in the queue to the same endpoint used for live signing. That
        /// JSON is the serialized request list and already carries the CAEA number, code, reason
        /// and POS_CAEA.
        /// </summary>
        private ResponseFirmaDocuments RequestAPI(ENVIO_PENDIENE_FACTURANTE facturaPendiente, string token, int timeOut = 60000)
        {

            //firma de un documento
            try
            {
                WebRequest request = WebRequest.Create(StringUtils.FormatString("{0}ElectronicDocument/", URL_WS));
                request.ContentType = "application/json";
                request.Headers.Add("Authorization", StringUtils.FormatString("Bearer {0}", token));
                request.Method = "POST";
                request.Timeout = timeOut;
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(facturaPendiente.JSON);
                }
                var httpResponse = (HttpWebResponse)request.GetResponse();
                string result;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }
                var response = JsonConvert.DeserializeObject<Response>(result);
                // A reply without a full number or access data is an error. When the government
                // message contains SIN OBSERVACIONES, the document comments are appended to it in
                // the error message.
                if (response.response.documents?.FirstOrDefault()?.fiscalData?.fullNumber == null || response.response.documents?.FirstOrDefault()?.accessData == null)
                {
                    string mensajeGuber = response.response.documents?.FirstOrDefault()?.fiscalData?.governmentMessage ?? "";
                    if(mensajeGuber.ToUpper().Contains("SIN OBSERVACIONES"))
                        mensajeGuber += Environment.NewLine + response.response.documents.FirstOrDefault().comments;
                    var message = string.Format("Error al firmar el documento {0} - {1}", facturaPendiente.ID_Documento, mensajeGuber);
                    throw new Exception(message);
                }

                // importResult.result is an untyped object. Only a JSON boolean false stops the
                // row here; a missing or non-boolean value passes as success.
                bool? result2 = response.response.documents?.FirstOrDefault()?.importResult?.result as bool?;

                if (result2 == false)
                {
                    var message = string.Format("Error al importar el documento en Facturante {0} - {1}. Facturante Internal ID:{2}", 
                                                                        facturaPendiente.ID_Documento, 
                                                                        response.response.documents?.FirstOrDefault()?.importResult?.comment,
                                                                        response.response.documents?.FirstOrDefault()?.identifications?.internalId);
                    throw new Exception(message);
                }

                return response.response;
            }
            catch (WebException webEx)
            {
                // The message gathers the exception text, the HTTP status and the raw body. The
                // response is disposed after it is read.
                string webException = webEx.Message + Environment.NewLine;

                if (webEx.Response != null)
                {
                    using (WebResponse webResponse = webEx.Response)
                    {
                        var httpRes = (HttpWebResponse)webResponse;
                        webException += StringUtils.FormatString("Error Code {0}", httpRes.StatusCode);
                        using (Stream data = webResponse.GetResponseStream())
                        using (var reader = new StreamReader(data))
                        {
                            string text = reader.ReadToEnd();
                            webException += Environment.NewLine + text;
                            // A reply saying the document already exists for the company is
                            // treated as already sent. The sentinel pendienteEnvio -99999 lets the
                            // caller mark the row Procesado instead of leaving it pending.
                            if (webException.Contains("Ya existe en Facturante un Comprobante emitido para la empresa"))
                                return new ResponseFirmaDocuments { pendienteEnvio = -99999 };
                        }
                    }
                }

                string message2 = string.Format("Error al firmar el documento {0} - {1}", facturaPendiente.ID_Documento, webException);
                throw new Exception(message2, webEx);
            }
            catch (Exception ex)
            {
                LogHelper.LogFacturacionMessage($"Facturante: ERROR GENERAL EX: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Devuelve true si hay Internet
        /// </summary>
        /// <returns></returns>
        private bool TestConnection()
        {
            // Returns true when a read stream to a fixed web page can be opened, and false on any
            // exception.
            try
            {
                using (var client = new WebClient())
                using (client.OpenRead("http://www.google.com"))
                    return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Crea el Request para la API de Facturante
        /// </summary>
        /// <param name="factura">Factura</param>
        /// <param name="enviarItemsNegativos">Indica si se envían los items tal cual, incluyendo los negativos</param>
        /// <param name="requestCAE">Request por CAE. En una nota de crédito se busca el receptor de la factura asociada</param>
        /// <param name="token">Token de Facturante</param>
        /// <param name="recargoComoItem">Indica si el recargo se envía como item</param>
        private RequestFirma CreateRequestFirma(FacturaSelectionData factura, bool enviarItemsNegativos, bool requestCAE, string token, bool recargoComoItem = false)
        {
            // Builds one RequestFirma from the invoice. It sets the identification and any
            // credit-note association, then items and header modifications: discounts for negative
            // lines, rounding, surcharge and the minimum-total adjustments. It adds the
            // internal-tax tribute, the receiver and the delivery settings. As a side effect it
            // appends payment text to factura.Observaciones.
            List<Document> documents = new List<Document>();

            List<Identification> header_identification = new List<Identification>();

            // The invoice ID is sent as the primary external identification.
            // GetDocumentByExternalId later looks documents up by that same ID to find duplicates
            // and credit-note originals.
            header_identification.Add(
                new Identification()
                {
                    ExternalSoftwareId = 28,
                    Code = factura.ID.ToString(),
                    Primary = true
                }
            );

            List<OtherAssociation> otherAssociations = null;
            List<FiscalAssociation> fiscalAssociations = null;

            //Si es nota de crédito y la marca como emitido entonces mandar lo de nota de crédito
            if (GetDocumentGeneralType(factura) == 2)
            {
                // A fiscal association to the original is sent only when the original exists and
                // its SerieInterna parses as an integer prefix. FacturaAnulacionNumeroInterno must
                // then have a value, or .Value throws. Otherwise a return association is sent,
                // with both dates set to the original's date, or to yesterday when there is no
                // original.
                int iPOSAnul = 0;
                if (factura.FacturaAnulacion != null && int.TryParse(factura.FacturaAnulacion.SerieInterna, out iPOSAnul))
                {
                    var dataFiscalAssociation = new FiscalAssociation()
                    {
                        PosPrefix = iPOSAnul,
                        GeneralDocumentType = 1,
                        DocumentType = GetDocumentType(factura.FacturaAnulacion),
                        Number = Convert.ToInt32(factura.FacturaAnulacionNumeroInterno.Value)
                    };
                    fiscalAssociations = new List<FiscalAssociation>();
                    fiscalAssociations.Add(dataFiscalAssociation);
                }
                else
                {
                    var dataOtherAssociation = new OtherAssociation()
                    {
                        TypeId = 11, //Devolución
                        Name = "Devolución",
                        Reason = "Devolución",
                        Attributes = new List<Attribute>()
                        {
                            new Attribute(){ attribute="BeginDate", value = (factura.FacturaAnulacion == null ? DateTime.Today.AddDays(-1) : factura.FacturaAnulacion.FechaDocumento).ToString("yyyy-MM-dd")},
                            new Attribute(){ attribute="EndDate", value = (factura.FacturaAnulacion == null ? DateTime.Today.AddDays(-1) : factura.FacturaAnulacion.FechaDocumento).ToString("yyyy-MM-dd") }
                        }
                    };
                    otherAssociations = otherAssociations ?? new List<OtherAssociation>();
                    otherAssociations.Add(dataOtherAssociation);
                }

            }

            // TotalLineasMasVales accumulates the net amount of every line and is read only by the
            // low-total check after the loops. RedondeosItemNegativo collects the header-level
            // modifications.
            List<Item> items = new List<Item>();
            decimal TotalLineasMasVales = 0;
            var RedondeosItemNegativo = new List<Modifications>();
            string observacionesPagos = "";
            // With enviarItemsNegativos, every line becomes an item, negative ones included. Vale
            // lines carry their own discount, and other lines carry the line discount combined
            // with the global percentage. Both callers in this class pass false.
            if (enviarItemsNegativos)
            {
                foreach (IFacturaLinea item in factura.LineasReales)
                {
                    List<Modifications> descuentosLinea = new List<Modifications>();

                    if (item.IsValeAutoGenerado || item.IsValeMedioPago)
                    {
                        //Se suman los items vales y se les agregan los descuentos
                        TotalLineasMasVales += Math.Round(item.TotalLinea, 2);
                        if (item.Descuento > 0.00m)
                        {
                            var descuento = new Modifications
                            {
                                Reason = "",
                                Amount = decimal.ToDouble(Math.Round(item.Descuento, 2)),
                                AmountType = 2, //1: Monto || 2: Porcentaje
                                Type = 1 //1: Descuento || 2: Recargo
                            };
                            descuentosLinea.Add(descuento);
                        }
                    }
                    else
                    {
                        //para los items no vales se aplica el redondeo sobre el Precio Unitario para que el cálculo del item sea exacto
                        TotalLineasMasVales += Math.Round(item.TotalLinea * (1m - (decimal)factura.DescuentoTotalPorcentajeSinConsiderarVales / 100), 4);
                        // The line's own discount and the global percentage are merged by
                        // Factura.MultipicarDescuentos and sent as one percentage modification
                        // rounded to 2 decimals. A result of zero adds nothing.
                        var descuento = Math.Round(IPoint.Entities.Factura.MultipicarDescuentos(Math.Round(item.DescuentoUsuarioYPromoReglas, 2), (decimal)factura.DescuentoTotalPorcentajeSinConsiderarVales), 2);
                        if (descuento > 0.00m)
                        {
                            var itemDescuento1 = new Modifications
                            {
                                Reason = "",
                                Amount = decimal.ToDouble(descuento),
                                AmountType = 2, //1: Monto || 2: Porcentaje
                                Type = 1 //1: Descuento || 2: Recargo
                            };
                            descuentosLinea.Add(itemDescuento1);
                        }

                        
                    }

                    // Convert.ToInt32 rounds fractional quantities to the nearest even integer, so
                    // 2.5 is sent as 2 and 3.5 as 4. The GTIN is used when present, otherwise the
                    // SKU, with the code type set to match.
                    Item item1 = new Item
                    {
                        quantity = Convert.ToInt32(item.Cantidad),
                        description = item.TextoLinea,
                        price = new Price
                        {
                            unitprice = decimal.ToDouble(item.PrecioUnitario),
                        },
                        code = new Code
                        {
                            code = !StringUtils.IsNullOrEmpty(item.CodigoGTIN) ? item.CodigoGTIN : item.CodigoSKU,
                            codeType = !StringUtils.IsNullOrEmpty(item.CodigoGTIN) ? 1 : 7
                        },
                        vat = ConvertImpuestoToVAT(item.TextoLinea, decimal.ToDouble(item.Impuesto)),
                        modifications = descuentosLinea
                    };
                    items.Add(item1);

                }
            }
            else
            {
                /*
                Para ventas estas son las reglas. Para devoluciones es lo mismo, solo cambia el signo de la cantidad
                CANTIDADES MENORES QUE 0 Y PRECIO REDONDEADO A 2 DECIMALES
                -UN ITEM POR CADA UNO DE ESTAS CANTIDASES. SI NO HAY DESCUENTO, UN SOLO ITEM.
                -EL ITEM BASE (INGRESADO POR PLU, SKU, NAO). INFILE NO REQUIERE QUE HAYA TANTOS ITEMS COMO CANTIDAD. SACA CADA UNA DE LAS CANTIDADES Y A LAS QUE SON NEGATIVAS LES HACE UN DESCUENTO.
                -VALE DE VENTA
                -VALE DE MEDIO DE PAGO
                 CONSIDERACIONES: NO HAY UNO DE ESTOS TIPOS POR CADA CANTIDAD. SOLO VAN SI SE USA UN VALE. SON AGRUPADOS. Puede que se use un vale y que haya 3 valores distintos en ese us
                -VUELTO
                -REDONDEOS
                -INTERESES EN PLAN DE PAGO
                -REDONDEO Y CAMBIOS
                 Aunque esto es un item, se trata como descuento y/o recargo
                */
                foreach (IFacturaLinea item in factura.LineasReales)
                {
                    List<Modifications> descuentosLinea = new List<Modifications>();
                    decimal montoPrecioUnitarioHeader = 0;
                    // A vale payment line is always listed in the comments. A positive one becomes
                    // an item priced at the full line total with VAT included. A negative one, a
                    // vale change, becomes a header amount discount with the SKU as its reason.
                    if (item.IsValeMedioPago)
                    {
                        observacionesPagos += StringUtils.FormatString(" *** Pago Vale: {0}", item.TextoLinea) + "<br>";
                        montoPrecioUnitarioHeader = Math.Round(item.TotalLinea, 4);
                        TotalLineasMasVales += montoPrecioUnitarioHeader;
                        if (item.Cantidad < 0) //CAMBIO DE VALE
                        {
                            var itemCambiaVale1 = new Modifications
                            {
                                Amount = System.Math.Abs(decimal.ToDouble(montoPrecioUnitarioHeader)),
                                AmountType = 1, //1: Monto || 2: Porcentaje
                                Type = 1, //1: Descuento || 2: Recargo
                                Reason = item.CodigoSKU
                            };
                            RedondeosItemNegativo.Add(itemCambiaVale1);
                        }
                        else
                        {
                            Item itemMedioPago = new Item
                            {
                                quantity = Convert.ToInt32(item.Cantidad),//Si el item.cantidad < 0 tenemos que sumar redondeo
                                description = item.TextoLinea,
                                price = new Price
                                {
                                    unitprice = decimal.ToDouble(montoPrecioUnitarioHeader),
                                    priceType = 2//Importe con IVA incluido
                                },
                                code = new Code
                                {
                                    code = !StringUtils.IsNullOrEmpty(item.CodigoGTIN) ? item.CodigoGTIN : item.CodigoSKU,
                                    codeType = !StringUtils.IsNullOrEmpty(item.CodigoGTIN) ? 1 : 7
                                },
                                vat = ConvertImpuestoToVAT(item.TextoLinea, decimal.ToDouble(item.Impuesto))
                            };
                            items.Add(itemMedioPago);
                        }
                    }
                    else
                    {
                        if (item.IsValeAutoGenerado)
                            montoPrecioUnitarioHeader = Math.Round(item.TotalLinea, 4);
                        else
                            montoPrecioUnitarioHeader = Math.Round(item.TotalLinea * (1m - (decimal)factura.DescuentoTotalPorcentajeSinConsiderarVales / 100), 4); ;
                        TotalLineasMasVales += montoPrecioUnitarioHeader;
                        if (item.Cantidad > 0)
                        {
                            if (!item.IsValeAutoGenerado)
                            {
                                var descuento = Math.Round(IPoint.Entities.Factura.MultipicarDescuentos(Math.Round(item.DescuentoUsuarioYPromoReglas, 2), (decimal)factura.DescuentoTotalPorcentajeSinConsiderarVales), 2);
                                if (descuento > 0.00m)
                                {
                                    var itemDescuento1 = new Modifications
                                    {
                                        Reason = "",
                                        Amount = decimal.ToDouble(descuento),
                                        AmountType = 2, //1: Monto || 2: Porcentaje
                                        Type = 1 //1: Descuento || 2: Recargo
                                    };
                                    descuentosLinea.Add(itemDescuento1);
                                }
                            }
                            // The cast requires the line to be a
                            // FacturaLineaSelectionData.FacturaLineaSelectionData, or it throws.
                            // The rate sent is the line tax minus its internal tax, so Impuesto 31
                            // with ImpuestoInterno 10 is sent as 21, VAT code 7. The internal tax
                            // travels separately as a tribute.
                            Item item1 = new Item
                            {
                                quantity = Convert.ToInt32(item.Cantidad),
                                description = item.TextoLinea,
                                price = new Price
                                {
                                    unitprice = decimal.ToDouble(item.PrecioUnitario)//Importe con IVA incluido
                                },
                                code = new Code
                                {
                                    code = !StringUtils.IsNullOrEmpty(item.CodigoGTIN) ? item.CodigoGTIN : item.CodigoSKU,
                                    codeType = !StringUtils.IsNullOrEmpty(item.CodigoGTIN) ? 1 : 7
                                },
                                vat = ConvertImpuestoToVAT(item.TextoLinea, decimal.ToDouble(item.Impuesto - ((FacturaSelectionData.FacturaLineaSelectionData)item).ImpuestoInterno)),
                                modifications = descuentosLinea
                            };
                            items.Add(item1);
                        }
                        else
                        {
                            observacionesPagos += StringUtils.FormatString(" *** Cambio: {0} | Cantidad: {1} | Precio: ${2}", item.TextoLinea, Math.Abs(item.Cantidad), Math.Abs(item.TotalLinea)) + "<br>";
                            var itemCambiaVale1 = new Modifications
                            {
                                Amount = System.Math.Abs(decimal.ToDouble(montoPrecioUnitarioHeader)),
                                AmountType = 1, //1: Monto || 2: Porcentaje
                                Type = 1, //1: Descuento || 2: Recargo
                                Reason = item.CodigoSKU
                            };
                            RedondeosItemNegativo.Add(itemCambiaVale1);
                        }
                    }
                }
            }


            // If lines plus rounding plus surcharge come to 0.01 or less, a rounding surcharge of
            // the absolute sum plus 0.001 is added. Example: a total of -5.00 gives 5.001, and
            // 0.00 gives 0.001.
            if ((decimal.ToDouble(TotalLineasMasVales + factura.Redondeo + factura.Recargo)) <= 0.01)
            {
                //Para que Facturante este OK cuando el total de los items es 0.00
                var redondeosItemsNegativo = new Modifications
                {
                    Reason = "Redondeo",
                    Amount = decimal.ToDouble(Math.Abs(TotalLineasMasVales + factura.Redondeo + factura.Recargo)) + 0.001,//el 0.001 evita que el redondeo quede en 0.00
                    AmountType = 1, //1: Monto || 2: Porcentaje
                    Type = 2 //1: Descuento || 2: Recargo
                };
                RedondeosItemNegativo.Add(redondeosItemsNegativo);
            }


            //El redondeo se agrega siempre, para que se muestre en el ticket
            if (Math.Abs(factura.Redondeo) > 0.00m)
            {
                // The sign comes from RedondeoConSigno and is flipped for credit notes. A value of
                // -0.03 on a sale becomes a 0.03 discount (Type 1); on a credit note it becomes a
                // 0.03 surcharge (Type 2). The amount is the absolute value of Redondeo rounded to
                // 2 decimals.
                var conSigno = factura.RedondeoConSigno;
                if (GetDocumentGeneralType(factura) == 2) //Si es nota de crédito hay que cambiar el signo de redondeo
                    conSigno *= -1;
                var itemRedondeo = new Modifications
                {
                    Reason = "Redondeo",
                    Amount = Math.Abs(decimal.ToDouble(Math.Round(factura.Redondeo, 2))),
                    AmountType = 1, //1: Monto || 2: Porcentaje
                    //Si es ValorConSigno > 0 es recargo 2 y Si es ValorConSigno < 0 es descuento 1
                    Type = conSigno > 0.00m ? 2 : 1 //1: Descuento || 2: Recargo
                };
                RedondeosItemNegativo.Add(itemRedondeo);
            }


            if (Math.Abs(factura.Recargo) > 0.00m)
            {
                // The surcharge is sent in one of two ways. It can be one extra item priced at its
                // absolute value with VAT code 7 and a fixed GTIN. Otherwise it is a header amount
                // modification whose sign follows RecargoConSigno, flipped for credit notes.
                if (recargoComoItem)
                {
                    var itemRecargo = new Item
                    {
                        quantity = 1,
                        description = "Recargo",
                        price = new Price
                        {
                            unitprice = decimal.ToDouble(Math.Abs(factura.Recargo)),
                            priceType = 2//Importe con IVA incluido
                        },
                        code = new Code
                        {
                            code = "7790001001054",
                            codeType = 1
                        },
                        vat = 7
                    };
                    items.Add(itemRecargo);

                }
                else
                {
                    var conSigno = factura.RecargoConSigno;
                    if (GetDocumentGeneralType(factura) == 2) //Si es nota de crédito hay que cambiar el signo de redondeo
                        conSigno *= -1;
                    var itemRecargo = new Modifications
                    {
                        Reason = "Recargo",
                        Amount = Math.Abs(decimal.ToDouble(Math.Round(factura.Recargo, 2))),
                        AmountType = 1, //1: Monto || 2: Porcentaje
                        Type = conSigno > 0.00m ? 2 : 1 //1: Descuento || 2: Recargo
                    };
                    RedondeosItemNegativo.Add(itemRecargo);
                }
            }

            // Runs after every rounding modification has been added, so the minimum it enforces
            // counts all of them. It uses the final item count, which includes a surcharge item
            // when there is one.
            checkRedondeos(RedondeosItemNegativo, items.Count());

            var tributes = new List<Tribute>();
            // Sums internal tax over lines that carry one, then applies the global discount.
            // Example: one line of 1000 at ImpuestoInterno 10 with a 5% discount gives an amount
            // of 95 on a subtotal of 950. No tribute is sent when the total is zero.
            double totalInternos = Convert.ToDouble(factura.Lineas.Where(x => x.ImpuestoInterno > 0.00m).Sum(x => (x.ImporteLineaDescIncludios * (x.ImpuestoInterno / 100.0m)))) * (1.00 - factura.DescuentoTotalPorcentaje / 100.0);
            if (totalInternos > 0)
            {
                double subtotal = Convert.ToDouble(factura.Lineas.Where(x => x.ImpuestoInterno > 0.00m).Sum(x => x.ImporteLineaDescIncludios)) * (1.00 - factura.DescuentoTotalPorcentaje / 100.0);
                tributes.Add(new Tribute { amount = totalInternos, amountAffected = subtotal, amountType = 1 /*monto*/, tributeId = 29 /*Imp. agregado a los Imnteral x Porcentaje. Confirmado*/, comment = "Objetos suntuarios" });
            }

            // sellConditions stays empty. The loop only writes each non-vale payment into
            // observacionesPagos, separated by <br>, and into factura.Observaciones, separated by
            // new lines. The second change alters the caller's invoice, and the e-mail decision
            // below reads that text.
            var sellConditions = new List<SellCondition>();
            foreach (var pago in factura.MediosPagoSinVale)
            {
                if (pago.TipoMedioPago == TipoMPago.Tarjeta)
                {
                    var paramObservPago = StringUtils.FormatString(" *** Pago Tarjeta: {0} {1} {2} {3} Cuota/s", pago.MonedaSimbolo, pago.Monto, pago.TarjetaNombre, pago.TarjetaCreditoCuotas);
                    observacionesPagos += paramObservPago;
                    factura.Observaciones += paramObservPago;
                }
                else
                {
                    var paramObservPago = StringUtils.FormatString(" *** Pago {0}: {1} ${2}", pago.TipoMedioPago, pago.MonedaSimbolo, pago.Monto);
                    observacionesPagos += paramObservPago;
                    factura.Observaciones += paramObservPago;
                }
                observacionesPagos += "<br>";
                factura.Observaciones += Environment.NewLine;
            }

            // The bonified-interest note is added only when plan interest exists and the invoice
            // has no surcharge.
            decimal interesTarjeta = factura.GetTotalInteresesPlanesPago();
            if (interesTarjeta > 0 && factura.Recargo == 0)
            {
                observacionesPagos += "<br>" + StringUtils.FormatString("** INTERES BONIFICADO {0:C2} **", interesTarjeta) + "<br>";
                factura.Observaciones += Environment.NewLine + StringUtils.FormatString("** INTERES BONIFICADO {0:C2} **", interesTarjeta) + Environment.NewLine;
            }

            // Without a customer name, the receiver is a final consumer with document "11111111"
            // of type DNI-AR. With a tax registration number, that number is sent without dashes,
            // with documentType 1 and taxTreatment 1. Otherwise the customer's document number,
            // cut to 11 characters, is sent with taxTreatment 4.
            string numRegImpCliente = factura.ClienteRUT;
            string numDocCliente = !StringUtils.IsNullOrWhiteSpace(factura.Cliente) ? factura.ClienteNroDocumentoAsNumber : "11111111";
            string tipoDocCliente = !StringUtils.IsNullOrWhiteSpace(factura.Cliente) ? factura.ClienteTipoDocIdentidad : "DNI-AR";// "CI-UY", "RUT", "DNI-ARG, "CUIT" "Pasaporte"
            // A null IDCliente is passed as 0, which GetMailCliente answers with an empty string.
            // Any address that StringUtils.IsValidEmail rejects is dropped, so no Mails list is
            // sent.
            string mailDesdeCaja = GetMailCliente(factura.IDCliente.HasValue ? factura.IDCliente.Value : 0);
            if (!StringUtils.IsValidEmail(mailDesdeCaja))
                mailDesdeCaja = null;

            Receiver receiver_ = new Receiver
            {
                documentType = ConvertTipoDocumentoCliente(tipoDocCliente, numRegImpCliente),
                documentNumber = StringUtils.IsNullOrEmpty(numRegImpCliente) ? StringUtils.LimitMaxLength(numDocCliente, 11, true) : numRegImpCliente.Replace("-", ""),
                businessName = !StringUtils.IsNullOrWhiteSpace(factura.Cliente) ? factura.Cliente : "Consumidor Final",
                taxTreatment = StringUtils.IsNullOrEmpty(numRegImpCliente) ? 4 : 1,
                Mails = StringUtils.IsNullOrEmpty(mailDesdeCaja) ? null : new List<MailReceiver> { new MailReceiver { Mail = mailDesdeCaja, RoleId = 1 } }
            };

            //Si es una nota de crédito y la factura asociada fue autorizada, busca el receiver para pasarle
            if (GetDocumentGeneralType(factura) == 2 && requestCAE && factura.FacturaAnulacion != null)
            {
                // Applies only to a credit note on the CAE path. The original is fetched by its
                // ID, and if an AUTHORIZED copy exists, its identity fields overwrite the local
                // receiver. A failed lookup returns no documents, and receiver_ stays as built.
                var responseDevol = GetDocumentByExternalId(factura.FacturaAnulacion.ID, token);
                responseDevol.documents = responseDevol?.documents?.Where(x => x.state.state.Equals("AUTHORIZED"))?.ToList();
                if (responseDevol?.documents?.Count > 0)
                {
                    ConvertToReceiver(responseDevol.documents.First().receiver, receiver_);
                }
            }

            // Always adds the ExternalId association carrying the invoice ID, creating the list if
            // no association was added above.
            mostrarReferenciaEnFacturante(ref otherAssociations, factura.ID);

            // E-mail delivery is requested only when the flag is on, a valid mail exists and the
            // observations lack the promotional card-return text. The observations checked here
            // already include the payment lines appended above.
            bool enviarMailAFacturante = enviarMailDesdeFacturante && !StringUtils.IsNullOrEmpty(mailDesdeCaja) &&
                                            (
                                              StringUtils.IsNullOrEmpty(factura.Observaciones) ||
                                              !StringUtils.IsNullOrEmpty(factura.Observaciones) && !factura.Observaciones.Contains(Messages.DevTarjetaCreditoPromo_Observaciones)
                                            );

            // The header uses POS_CAE and today's date. On the contingency path
            // CreateAndSaveDocumentCAEA later replaces pos with POS_CAEA and fills the
            // authorization fields. contingencyDetail carries the local CAEA counters loaded by
            // InitDataCAEA.
            var optionFacturante = new RequestFirma
            {
                header = new Header
                {
                    documentType = GetDocumentType(factura),
                    documentGeneralType = GetDocumentGeneralType(factura),
                    detail = new Detail()
                    {
                        pos = int.Parse(POS_CAE),
                        Dates = new List<DatesDocument>()
                        {
                            new DatesDocument { DateType= 1, DateTime= DateTime.Now.ToString("yyyy/MM/dd")}
                        },
                        comments = observacionesPagos,
                        sellCondition = sellConditions
                    },
                    settings = ((!enviarMailAFacturante) ? new Settings()
                                                          : new Settings()
                                                          {
                                                              deliveryDetails = new DeliveryDetails()
                                                              {
                                                                  Method = new List<MethodDelivery>() { new MethodDelivery() { DeliveryMethod = 2/*Email*/ } }
                                                              }
                                                          }
                                                        ),
                    receiver = receiver_,
                    address = null,
                    identification = header_identification,
                    otherAssociations = otherAssociations,
                    fiscalAssociations = fiscalAssociations,
                    modifications = RedondeosItemNegativo,
                    tributes = tributes
                },
                items = items,
                contingencyDetail = lstLastCAEA
            };
            return optionFacturante;
        }


        /// <summary>
        /// Takes the list by ref, so that when it is null the new list created here is seen by the
        /// caller.
        /// </summary>
        private void mostrarReferenciaEnFacturante(ref List<OtherAssociation> listOtherAssoc, long idFactura)
        {
            listOtherAssoc = listOtherAssoc ?? new List<OtherAssociation>();
            listOtherAssoc.Add(new OtherAssociation()
            {
                TypeId = 10, //OtherData
                Name = "ExternalId",
                Reason = "PrintOnSellCondition",
                Attributes = new List<Attribute>()
                    {
                        new Attribute(){ attribute="PurchaseOrder", value = idFactura.ToString()}
                    }
            }
            );
        }

        /// <summary>
        /// Makes sure that the net of modifications whose Reason is exactly "Redondeo" reaches at
        /// least 0.01 per item, counting surcharges as positive and discounts as negative. Any
        /// shortfall is added as a surcharge. Example: 3 items and one rounding discount of 0.02
        /// give a net of -0.02; the minimum is 0.03, so a 0.05 surcharge is added.
        /// </summary>
        private void checkRedondeos(List<Modifications> redondeosRecargosItemsNegativos, int cantItems)
        {

            double valorTotalActual = redondeosRecargosItemsNegativos.Where(x => x.Reason.Equals("Redondeo")).Sum(x => x.Amount * (x.Type == 1 ? -1 : 1));
            if (valorTotalActual < 0.01 * cantItems)
            {
                var redondeosItemsNegativo = new Modifications
                {
                    Reason = "Redondeo",
                    Amount = 0.01 * cantItems - valorTotalActual,
                    AmountType = 1, //1: Monto || 2: Porcentaje
                    Type = 2 //1: Descuento || 2: Recargo
                };
                redondeosRecargosItemsNegativos.Add(redondeosItemsNegativo);
            }
        }

        /// <summary>
        /// Metodo para firmar la factura
        /// </summary>
        public ResponseFirmaDocuments FirmarFacturaFacturante(string token, FacturaSelectionData factura)
        {
            // Builds the request with requestCAE true, so a credit note may take the receiver of
            // its authorized original, and posts it as a one-element JSON array. Each request and
            // response is appended to a dated text file in a fixed local folder, which is created
            // when missing.
            bool enviarItemsNegativos = false;
            List<RequestFirma> optionsFacturante = new List<RequestFirma>();

            try
            {
                LogHelper.LogFacturacionMessage($"Facturante: Generando JSON Factura");
                RequestFirma reqFirma = CreateRequestFirma(factura, enviarItemsNegativos, true, token, recargoComoItemParam);
                optionsFacturante.Add(reqFirma);

                LogHelper.LogFacturacionMessage($"Facturante: JSON Factura Generado");

                //firma de un documento
                WebRequest request = WebRequest.Create(StringUtils.FormatString("{0}ElectronicDocument/", URL_WS));
                // TimeOutFacturacion is used here in milliseconds, as WebRequest.Timeout expects.
                request.Timeout = TimeOutFacturacion;
                request.ContentType = "application/json";
                request.Headers.Add("Authorization", StringUtils.FormatString("Bearer {0}", token));
                request.Method = "POST";

                string path2 = @"C:\iPoint_Files\Logs\Facturante\";
                if (!System.IO.Directory.Exists(path2))
                    System.IO.Directory.CreateDirectory(path2);

                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    string json = JsonConvert.SerializeObject(optionsFacturante);
                    File.AppendAllText(path2 + $"Facturante_Request_{DateTime.Today:MM_dd_yyyy}.txt", StringUtils.FormatString("Factura ID {0}\r\n {1}\r\n", factura.ID, json));
                    streamWriter.Write(json);
                }
                var httpResponse = (HttpWebResponse)request.GetResponse();
                string result;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                    File.AppendAllText(path2 + $"Facturante_Response_{DateTime.Today:MM_dd_yyyy}.txt", StringUtils.FormatString("Factura ID {0} - {2}\r\n {1}\r\n", factura.ID, result, DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss")));
                }

                var response = JsonConvert.DeserializeObject<Response>(result);
                // A reply without a full number or access data throws a plain Exception. The
                // general catch logs and rethrows it, so this case never falls back to CAEA.
                if (response.response.documents?.FirstOrDefault()?.fiscalData?.fullNumber == null || response.response.documents?.FirstOrDefault()?.accessData == null)
                {
                    var message = string.Format("Error al firmar el documento ID: {0}. Estado: {1}. Error: {2}", factura.ID, response?.response?.documents?.FirstOrDefault()?.state?.state, response?.response?.documents?.FirstOrDefault()?.fiscalData?.governmentMessage);
                    throw new Exception(message);
                }

                //Save contingency Last Number
                if (response.response.contingencyData?.contingencyDetail?.FirstOrDefault() != null)
                {
                    // When the API returns contingency data, the first entry's POS data refreshes
                    // the stored prefix, last numbers and authorization periods for POS_CAEA. A
                    // later CAEA fallback reads these values.
                    SaveLastNumberCAEA(response.response.contingencyData.contingencyDetail.FirstOrDefault()?.contingencyPos, factura.IDSucursal, int.Parse(POS_CAEA));
                }
                else
                {
                    LogHelper.LogFacturacionMessage($"*** No se recibieron datos de contingencia para sincronizar");
                }

                return response.response;
            }
            catch (WebException webEx)
            {
                //1ero chequeo si pasó por alguna de las facturaciones pendientes anteriores
                string respError = null;
                // GetErrorExceptionWeb returns a message for timeouts, connection failures,
                // non-400 replies and 400 replies carrying an error with code 500; these go to the
                // CAEA fallback. Any other 400 makes it throw. The document is then looked up only
                // if the error says it already exists, and a match is returned. Otherwise the
                // failure is rethrown without CAEA.
                try
                {
                    respError = GetErrorExceptionWeb(webEx, factura.ID);
                }
                catch (Exception x)
                {
                    ResponseFirmaDocuments respExisteInvoice = CheckIfExistDuplication(token, factura.ID, x.Message);
                    if (respExisteInvoice != null && respExisteInvoice?.documents?.Count > 0)
                        return respExisteInvoice;
                    throw new Exception($"Se buscó el documento en FACTURANTE pero no se encontró como AUTORIZADO." + Environment.NewLine + x.Message, webEx);
                }

                //2ndo se intenta firmar por CAEA
                return CreateAndSaveDocumentCAEA(optionsFacturante, factura, $"E2 - Error al intentar firmar por CAE: {respError}. Timeout: {TimeOutFacturacion}s."); ;
            }
            catch (Exception ex)
            {
                LogHelper.LogFacturacionMessage($"Facturante: ERROR GENERAL EX: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Queries documents by the invoice ID with a 20-second timeout. A WebException yields a
        /// result with null documents, which callers read as not found. Other exceptions propagate.
        /// </summary>
        private ResponseFirmaDocuments GetDocumentByExternalId(long idFactura, string token)
        {
            try
            {
                LogHelper.LogFacturacionMessage($"Facturante: Inicio Check Duplicación Comprobante");
                WebRequest request = WebRequest.Create(StringUtils.FormatString("{0}ElectronicDocument?externalSoftwareId={1}", URL_WS, idFactura));
                request.Timeout = 20000;
                request.ContentType = "application/json";
                request.Headers.Add("Authorization", StringUtils.FormatString("Bearer {0}", token));
                request.Method = "GET";
                var httpResponse = (HttpWebResponse)request.GetResponse();
                string result;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }
                var response = JsonConvert.DeserializeObject<Response>(result);
                return response.response;
            }
            catch (WebException)
            {
                return new ResponseFirmaDocuments { documents = null };
            }
        }

        /// <summary>
        /// Copies identity fields from the reply model onto the request receiver, using the numeric
        /// type and tax-treatment ids. Mails keeps its current value.
        /// </summary>
        private void ConvertToReceiver(ReceiverDocument input, Receiver output)
        {
            output.businessName = input.businessName;
            output.documentNumber = input.documentNumber;
            output.documentType = input.documentTypeId;
            output.taxTreatment = input.taxTreatmentId;
        }

        /// <summary>
        /// Returns null unless there is a token and the error says the document already exists.
        /// Otherwise it keeps only documents in TO AUTHORIZE or AUTHORIZED state, and when several
        /// match it keeps the first, so the caller gets at most one.
        /// </summary>
        private ResponseFirmaDocuments CheckIfExistDuplication(string token, long idFactura, string error)
        {
            ResponseFirmaDocuments responseDetail = null;

            List<string> states = new List<string>() { "TO AUTHORIZE", "AUTHORIZED" };

            if (!StringUtils.IsNullOrEmpty(token) && error.Contains("Ya existe en Facturante un Comprobante"))
            {
                responseDetail = GetDocumentByExternalId(idFactura, token);
                responseDetail.documents = responseDetail?.documents?.Where(x => states.Contains(x.state?.state))?.ToList();

                if (responseDetail?.documents?.Count > 1)
                {
                    //Si hay dos documentos en el estado que estamos buscando, puede resultar en sinchronizar un NC en C bien y un Remito en B por ejemplo.
                    responseDetail.documents = new List<Document>() { responseDetail.documents.First() };
                }
            }
            return responseDetail;
        }

        /// <summary>
        /// Builds a message from the exception, the HTTP status and the raw body, and adds a URL
        /// hint on name-resolution failure. Outcome: a 400 with any error code 500 is returned, any
        /// other 400 is thrown, and everything else is returned. That includes a failure with no
        /// response at all. A body that is not error JSON is logged and treated as having no code
        /// 500.
        /// </summary>
        private string GetErrorExceptionWeb(WebException webEx, long? idFactura)
        {
            LogHelper.LogFacturacionMessage($"Facturante: ERROR WEB EX: " + webEx.Message);

            string webException = webEx.Message + Environment.NewLine;
            HttpStatusCode httpStatus = 0;
            bool errorPorValidacion = false;
            if (webEx.Response != null)
            {
                // The WebException's response is disposed here, so it cannot be read again
                // afterwards.
                using (WebResponse response = webEx.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    httpStatus = httpResponse.StatusCode;
                    webException += StringUtils.FormatString("Error Code {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        webException += Environment.NewLine + text;
                        try
                        {
                            var respError = JsonConvert.DeserializeObject<ResponseError>(text);
                            if (respError?.errors != null)
                            {
                                errorPorValidacion = respError.errors.Any(e => e.code == 500);
                            }
                        }
                        catch (JsonException jex)
                        {
                            LogHelper.LogFacturacionMessage("Error al deserializar error en la respuesta JSON: " + jex.Message);
                        }
                    }
                }
            }
            string message = idFactura.HasValue ? string.Format("Error al firmar el documento {0} - {1}", idFactura, webException) : webException;
            if (webEx.Status == WebExceptionStatus.NameResolutionFailure)
            {
                message += Environment.NewLine + "Verificar la URL de la API de Facturante";
            }
            if (httpStatus == HttpStatusCode.BadRequest && errorPorValidacion)//Error por validación
            {
                return message;
            }
            else if (httpStatus == HttpStatusCode.BadRequest)//Seguro hay otro tipo de error de validación que no sea 500 por lo que cae  en la exepción general y no se guarda jamás la nota de crédito
            {
                throw new Exception(message, webEx);
            }
            return message;
            
        }

        /// <summary>
        /// Issues the invoice locally under CAEA and queues it to be sent later. Each precondition
        /// throws if it fails. There must be some stored counter for POS_CAEA and one matching this
        /// invoice's type pair. That pair must have an authorization row, and today must fall in
        /// its current or next period.
        /// </summary>
        private ResponseFirmaDocuments CreateAndSaveDocumentCAEA(List<RequestFirma> lstReqFirma, FacturaSelectionData factura, string error)
        {
            if (!lstLastCAEA.Any())
                throw new Exception($"Error al firmar por primera vez un CAE. {error}");

            LogHelper.LogFacturacionMessage($"Facturante: Intentando Firmar por CAEA. Motivo: {error}");

            //Get Prefix, LastNumber, authorizationCode from Contingency Data
            AuthotizationDataCAEA authotizationData = null;

            if (lastNumberCAEA == null)
            {
                throw new BusinessException($"No se encontró número de CAEA para emitir la factura {factura.ID}. Error Interno de CAE:{error}", ExceptionType.Technician);
            }
            authotizationData = GetAuthotizationDataCAEA(documentTypeCAEA, generalDocumentType, int.Parse(POS_CAEA));
            if (authotizationData == null)
                throw new BusinessException($"No se encontró número de CAEA para emitir la factura {factura.ID}.", ExceptionType.Technician);

            string authorizationCode = null;
            // The current code is used when today lies within its range, both ends included.
            // Otherwise the next period's code is used if both its dates exist and contain today.
            // Example: current valid from the 1st to the 15th and next from the 16th to month end;
            // on the 16th the next code is chosen.
            if (DateTime.Today >= authotizationData.validFromCurrent && DateTime.Today <= authotizationData.validFromThruCurrent)
                authorizationCode = authotizationData.authorizationCodeCurrent;
            else if (authotizationData.validFromNext.HasValue && DateTime.Today >= authotizationData.validFromNext && authotizationData.validFromThruNext.HasValue && DateTime.Today <= authotizationData.validFromThruNext)
                authorizationCode = authotizationData.authorizationCodeNext;
            if (authorizationCode == null)
                throw new BusinessException($"No se encontró Authorization Code para el periodo actual. Factura {factura.ID}.", ExceptionType.Technician);

            //Aca lo mando con el CAEA
            //Estos datos tienen que venir del CAEA
            lstReqFirma.First().header.detail.authorizedNumber = Convert.ToInt32(authotizationData.LastNumber) + 1;
            // The number sent is the stored LastNumber plus one, so 41 becomes 42. The code, the
            // reason and POS_CAEA then replace the CAE values in the same header that the queue
            // will later resend.
            lstReqFirma.First().header.detail.fiscalAuthorizationCode = authorizationCode;
            lstReqFirma.First().header.detail.contingencyReason = error;
            lstReqFirma.First().header.detail.pos = int.Parse(POS_CAEA);

            //Marcar que es para enviar mientra en el la lista de la contingencia.
            bool isFacturaAlreadyInPending = IsFacturaPendieenteEnvio(factura.ID);

            // The pending check runs before saving, because saving creates the row. The counter
            // moves only for a document not queued before, so re-saving an already queued invoice
            // does not consume a second number. In FirmarFactura the earlier delete normally
            // leaves no row, so the counter advances.
            SaveDocumentoPendiente(lstReqFirma, error, factura.ID);
            if (!isFacturaAlreadyInPending)
                IncrementNumberCAEA(lastNumberCAEA, factura.IDSucursal, int.Parse(POS_CAEA));

            // Fills GenerateQR with these values. The issuer tax id comes from the branch, with
            // spaces, dots and dashes removed. Prefix and number come from the CAEA data, plus the
            // total with VAT, currency and a quote of 1. Receiver type and number, and the CAEA
            // code as codAut, complete it. The receiver number and the code must be numeric, or
            // Convert.ToInt64 throws.
            var dataQr = new GenerateQR
            {
                ver = 1,
                fecha = DateTime.Today.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss"),
                cuit = Convert.ToInt64(StringUtils.QuitSpaces_Dots_Dash(factura.NroRegImpositivoSucursal)),
                ptoVta = Convert.ToInt32(authotizationData.Prefix),
                tipoCmp = ConvertDocumentTypeToTipoComprobanteAFIP(documentTypeCAEA, generalDocumentType),
                nroCmp = Convert.ToInt32(authotizationData.LastNumber) + 1,
                importe = decimal.ToDouble(factura.TotalFinalIVAIncl),
                moneda = ConvertCodigoMonedaToMonedaAFIP(factura.MonedaCodigo),
                ctz = 1,
                tipoDocRec = ConvertDocumentTypeToTipoDocRecAFIP(lstReqFirma.First().header.receiver != null ? lstReqFirma.First().header.receiver.documentType : -1),
                nroDocRec = lstReqFirma.First().header.receiver != null ? Convert.ToInt64(lstReqFirma.First().header.receiver.documentNumber) : 0,
                tipoCodAut = "A", //A de CAEA
                codAut = Convert.ToInt64(authorizationCode)
            };
            var json = JsonConvert.SerializeObject(dataQr);
            // The QR JSON is encoded as UTF-8 Base64 and appended as parameter p to the fixed AFIP
            // QR address.
            var url = StringUtils.FormatString("{0}?p={1}", "https://www.afip.gob.ar/fe/qr/", Base64Encode(json));

            // The reply built here has the same shape as an API reply. It has state id 3
            // AUTHORIZED, a fullNumber from ConvertToFullNumber and pendienteEnvio 1, so
            // FirmarFactura reports Pendiente with a 51xx TipoCFE. Example: prefix "0005" with
            // number 42 on a sale to a registered customer gives "FA 0005-42", which reads back as
            // Serie "0005" and Numero "42".
            ResponseFirmaDocuments respFirmaDocPendiente = new ResponseFirmaDocuments { pendienteEnvio = 1, documents = new List<Document>() {
                        new Document()
                        {
                            state = new State { id = 3, state = "AUTHORIZED"},
                            fiscalData = new FiscalData
                            {
                                fullNumber = ConvertToFullNumber(authotizationData.Prefix, (authotizationData.LastNumber + 1), documentTypeCAEA, generalDocumentType),
                                fiscalAuthorizationMode = "CAEA",
                                nationalAuthorizationCode = (DateTime.Today >= authotizationData.validFromCurrent && DateTime.Today <= authotizationData.validFromThruCurrent) ? authotizationData.authorizationCodeCurrent : authotizationData.authorizationCodeNext,
                                nationalAuthorizationCodeExpires = (DateTime.Today >= authotizationData.validFromCurrent && DateTime.Today <= authotizationData.validFromThruCurrent) ? authotizationData.validFromThruCurrent.ToString("dd/MM/yyyy") : (authotizationData.validFromThruNext.HasValue ? authotizationData.validFromThruNext.Value.ToString("dd/MM/yyyy") : null)
                            },
                            accessData = new AccessData()
                            {
                                qrUrl = null,
                                pdfUrl = null,
                                fiscalQrUrl = url
                            }
                        }
                    } };
            return respFirmaDocPendiente;
        }

        /// <summary>
        /// Upserts the queue row keyed by ID_DOCUMENTO. A new document is inserted, and an existing
        /// one has its JSON, state and message replaced. The JSON is the full request list, which
        /// RequestAPI later posts unchanged.
        /// </summary>
        private void SaveDocumentoPendiente(List<RequestFirma> lstReqFirma, string mensajeError, long idFactura)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                string query = $"IF NOT EXISTS(SELECT 1 FROM ENVIO_PENDIENE_FACTURANTE WHERE ID_DOCUMENTO=@idDocument) " +
                            $" INSERT INTO dbo.ENVIO_PENDIENE_FACTURANTE (ID_DOCUMENTO,XML_GENERADO,Estado,Mensaje) VALUES (@idDocument,@jsonRequest,@estado, @mensaje) " +
                            $" else " +
                            $" UPDATE ENVIO_PENDIENE_FACTURANTE SET " +
                            $" XML_GENERADO=@jsonRequest,Estado=@estado,Mensaje=@mensaje WHERE ID_DOCUMENTO=@idDocument";
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@idDocument", idFactura);
                    cmd.Parameters.AddWithValue("@jsonRequest", JsonConvert.SerializeObject(lstReqFirma));
                    cmd.Parameters.AddWithValue("@estado", EstadoCFE.Pendiente);
                    cmd.Parameters.AddWithValue("@mensaje", mensajeError);
                    conn.Open();
                    int cantAffected = cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Counts queue rows for the document and returns true only for exactly one.
        /// </summary>
        private bool IsFacturaPendieenteEnvio(long idFactura)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand command = conn.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM ENVIO_PENDIENE_FACTURANTE WHERE  ID_DOCUMENTO=@idDocument";
                command.Parameters.AddWithValue("@idDocument", idFactura);
                int cantidadEnVentasPendientes = 0;
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        cantidadEnVentasPendientes = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                    }
                    return cantidadEnVentasPendientes == 1;
                }
            }
        }

        /// <summary>
        /// Devuelve las facturas que están pendientes de sincronizar para realizar la re-replicación.
        /// </summary>
        /// <returns>Lista de Facturas pendientes.</returns>
        private List<ENVIO_PENDIENE_FACTURANTE> GetDocumentosPendientesASincronizar(bool includeOtherSucursales)
        {
            // Returns Pendiente rows whose document was issued by this POS's branch. The 1=2
            // placeholder makes the OR false. For a full run it becomes Fecha_Documento <
            // GETDATE() - 0.5, and SQL Server reads the 0.5 as half a day, so rows of other
            // branches older than 12 hours are added. NULL columns are read as 0 or empty strings.
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand command = conn.CreateCommand();
                command.CommandText = "SELECT   ENVIO_PENDIENE_FACTURANTE.ID_DOCUMENTO\r\n" +
                                            "                                            ,ENVIO_PENDIENE_FACTURANTE.XML_GENERADO\r\n" +
                                            "                                            ,ENVIO_PENDIENE_FACTURANTE.Estado\r\n" +
                                            "                                            ,ENVIO_PENDIENE_FACTURANTE.Mensaje\r\n" +
                                        "                                    FROM ENVIO_PENDIENE_FACTURANTE \r\n" +
                                        "                                   inner join Documento on documento.ID_Documento = ENVIO_PENDIENE_FACTURANTE.ID_DOCUMENTO\r\n" +
                                        "                                   WHERE ENVIO_PENDIENE_FACTURANTE.Estado=@Estado\r\n" +
                                        "                                    and (Documento.ID_Sucursal_Emision=@ID_SUCURSAL OR 1=2)";
                if (includeOtherSucursales)
                    command.CommandText = command.CommandText.Replace("1=2", "Documento.Fecha_Documento< GETDATE() - 0.5");

                command.Parameters.AddWithValue("@ID_SUCURSAL", posiPoint.IDSucursal);
                command.Parameters.AddWithValue("@Estado", (int)EstadoCFE.Pendiente);
                List<ENVIO_PENDIENE_FACTURANTE> lst = new List<ENVIO_PENDIENE_FACTURANTE>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long ID_Documento = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
                        string jsonObj = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        int estado = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                        string mensaje = reader.IsDBNull(3) ? "" : reader.GetString(3);
                        ENVIO_PENDIENE_FACTURANTE sinchro = new ENVIO_PENDIENE_FACTURANTE() { ID_Documento = ID_Documento, JSON = jsonObj, Estado = estado, Mensaje = mensaje };
                        lst.Add(sinchro);
                    }
                    return lst;
                }
            }
        }

        /// <summary>
        /// Keeps only last numbers for document types 1 and 3 and general types 1 and 2, which is
        /// at most four rows, keyed by POSId, DocumentType and GeneralType. Each batch inserts the
        /// row when it is missing. Its UPDATE then writes the prefix, the last number and both
        /// periods' codes and dates, with NULL when there is no next period. Dates are parsed from
        /// the API strings under the current culture.
        /// </summary>
        private void SaveLastNumberCAEA(ContingencyPos contingencyPos, long idSucursal, int posNumero)
        {
            int[] doctTypes = { 1, 3 };
            int[] generaldoctTypes = { 1, 2 };
            var lastNumbers = contingencyPos.lastNumbers;
            lastNumbers = lastNumbers.Where(x => doctTypes.Contains(x.documentType) && generaldoctTypes.Contains(x.generalType)).ToList();

            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                foreach (var lastNumber in lastNumbers)
                {
                    string query = "IF NOT EXISTS(SELECT 1 FROM Facturante_Contingency_Data WHERE POSId = @POSId AND DocumentType = @DocumentType AND GeneralType = @GeneralType) "
                                + "INSERT INTO Facturante_Contingency_Data (POSId, ID_Sucursal,DocumentType,GeneralType,Prefix,LastNumber,AuthorizationCode_Current,ValidFrom_Current,ValidThru_Current,AuthorizationCode_Next,ValidFrom_Next,ValidThru_Next) "
                                                        + "VALUES (@POSId,@ID_Sucursal,@DocumentType,@GeneralType,@Prefix,@LastNumber,@AuthorizationCode_Current,@ValidFrom_Current,@ValidThru_Current,@AuthorizationCode_Next,@ValidFrom_Next,@ValidThru_Next)"
                                + "UPDATE Facturante_Contingency_Data SET Prefix = @Prefix, LastNumber=@LastNumber, AuthorizationCode_Current=@AuthorizationCode_Current, ValidFrom_Current=@ValidFrom_Current, "
                                    + "ValidThru_Current=@ValidThru_Current, AuthorizationCode_Next=@AuthorizationCode_Next, ValidFrom_Next=@ValidFrom_Next, ValidThru_Next=@ValidThru_Next, "
                                    + "Fecha_Modificacion=GETDATE()  WHERE"
                                                        + "  POSId = @POSId AND DocumentType = @DocumentType AND GeneralType = @GeneralType";
                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@POSId", posNumero);
                        cmd.Parameters.AddWithValue("@ID_Sucursal", idSucursal);
                        cmd.Parameters.AddWithValue("@DocumentType", lastNumber.documentType);
                        cmd.Parameters.AddWithValue("@GeneralType", lastNumber.generalType);

                        cmd.Parameters.AddWithValue("@Prefix", contingencyPos.prefix);
                        cmd.Parameters.AddWithValue("@LastNumber", lastNumber.lastNumber);
                        cmd.Parameters.AddWithValue("@AuthorizationCode_Current", contingencyPos.currentPeriod.authorizationCode);
                        cmd.Parameters.AddWithValue("@ValidFrom_Current", DateTime.Parse(contingencyPos.currentPeriod.validFrom));
                        cmd.Parameters.AddWithValue("@ValidThru_Current", DateTime.Parse(contingencyPos.currentPeriod.validThru));
                        cmd.Parameters.AddWithValue("@AuthorizationCode_Next", contingencyPos.nextPeriod == null ? (object)DBNull.Value : contingencyPos.nextPeriod.authorizationCode);
                        cmd.Parameters.AddWithValue("@ValidFrom_Next", contingencyPos.nextPeriod != null ? (object)DateTime.Parse(contingencyPos.nextPeriod.validFrom) : DBNull.Value);
                        cmd.Parameters.AddWithValue("@ValidThru_Next", contingencyPos.nextPeriod != null ? (object)DateTime.Parse(contingencyPos.nextPeriod.validThru) : DBNull.Value);
                        conn.Open();
                        int cantAffected = cmd.ExecuteNonQuery();
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the cached counter plus one as an absolute value, for the type pair taken from
        /// lastNumberCAEA, instead of incrementing the stored value in SQL.
        /// </summary>
        private void IncrementNumberCAEA(ContingencyDetail lastNumberCAEA, long idSucursal, int posNumero)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                string query = "UPDATE Facturante_Contingency_Data SET LastNumber=@LastNumber, Fecha_Modificacion=GETDATE()  WHERE"
                                                        + "  POSId = @POSId AND DocumentType = @DocumentType AND GeneralType = @GeneralType";
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@POSId", posNumero);
                    cmd.Parameters.AddWithValue("@LastNumber", lastNumberCAEA.lastNumber + 1);
                    cmd.Parameters.AddWithValue("@DocumentType", lastNumberCAEA.documentType);
                    cmd.Parameters.AddWithValue("@GeneralType", lastNumberCAEA.generalDocumentType);
                    conn.Open();
                    int cantAffected = cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Lowers the stored LastNumber by one in SQL for the given pair. If no row exists for the
        /// pair, nothing changes.
        /// </summary>
        private void DecrementNumberCAEA(int documentType, int generalDocumentType, int posNumero)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                string query = "UPDATE Facturante_Contingency_Data SET LastNumber= LastNumber -1, Fecha_Modificacion=GETDATE()  WHERE"
                                                        + "  POSId = @POSId AND DocumentType = @DocumentType AND GeneralType = @GeneralType";
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@POSId", posNumero);
                    cmd.Parameters.AddWithValue("@DocumentType", documentType);
                    cmd.Parameters.AddWithValue("@GeneralType", generalDocumentType);
                    conn.Open();
                    int cantAffected = cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Always false, so callers do not manage CAE ranges per installation for this signer.
        /// </summary>
        public bool FirmadorRangoCAEsPorInstalacion()
        {
            return false;
        }
        /// <summary>
        /// Does nothing for this signer.
        /// </summary>
        public void MarcarFacturaParaNoFirmar(long iD)
        {
        }

        /// <summary>
        /// Returns 2 for returns and 1 otherwise. It is paired with GetDocumentType to pick CAEA
        /// counters, TipoCFE, labels and QR document types.
        /// </summary>
        private int GetDocumentGeneralType(FacturaSelectionData factura)
        {
            return factura.TipoDocumentoEsDevolucion ? 2 : 1;
        }

        /// <summary>
        /// Returns 1 when the invoice has a tax registration number, and 3 when that number is null
        /// or empty.
        /// </summary>
        private int GetDocumentType(FacturaSelectionData factura)
        {
            return StringUtils.IsNullOrEmpty(factura.NumRegImpositivo) ? 3 : 1;
        }

        /// <summary>
        /// Formats without padding: prefix "0005" and number 42 as a type 3 credit note give "NCB
        /// 0005-42". FiscalData.Serie and Numero split this back at the first space and dash. Any
        /// other pair throws.
        /// </summary>
        private string ConvertToFullNumber(string prefix, long lastNumber, int documentType, int generalDocumentType)
        {
            if (documentType == 1 && generalDocumentType == 1)
                return StringUtils.FormatString("FA {0}-{1}", prefix, lastNumber);
            else if (documentType == 1 && generalDocumentType == 2)
                return StringUtils.FormatString("NCA {0}-{1}", prefix, lastNumber);
            else if (documentType == 3 && generalDocumentType == 1)
                return StringUtils.FormatString("FB {0}-{1}", prefix, lastNumber);
            else if (documentType == 3 && generalDocumentType == 2)
                return StringUtils.FormatString("NCB {0}-{1}", prefix, lastNumber);
            else
                throw new BusinessException($"La serie y/o número de CAEA no estan cargados", ExceptionType.Technician);
        }

        /// <summary>
        /// CFE types 5001, 5003, 5006 and 5008 map to POS_CAE, and 5101, 5103, 5106 and 5108 map to
        /// POS_CAEA. Any other value throws.
        /// </summary>
        private string GetPOSFacturaAnulacion(int tipoDocCFE)
        {
            switch (tipoDocCFE)
            {
                case 5001:
                    return POS_CAE;
                case 5003:
                    return POS_CAE;
                case 5006:
                    return POS_CAE;
                case 5008:
                    return POS_CAE;
                case 5101:
                    return POS_CAEA;
                case 5103:
                    return POS_CAEA;
                case 5106:
                    return POS_CAEA;
                case 5108:
                    return POS_CAEA;
                default:
                    throw new ErrorDeProgramacionException(StringUtils.FormatString($"Tipo de CFE {tipoDocCFE} no esperado"));
            }
        }

        /// <summary>
        /// Reads every counter stored for the POS. The three columns are read with GetInt64, so the
        /// read throws unless they are bigint-typed, and NULLs become 0. The list order is the
        /// order the query returns.
        /// </summary>
        private List<ContingencyDetail> GetLastNumberCAEA(int posNumero)
        {
            //Funcion que se llama desde Firmar CAEA. Chequear ultimo numero que hay que tomar para CAEA
            LogHelper.LogFacturacionMessage($"Facturante: GetLastNumberCAEA");
            List<ContingencyDetail> lst = new List<ContingencyDetail>();
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand command = conn.CreateCommand();
                command.CommandText = "SELECT LastNumber,DocumentType,GeneralType FROM Facturante_Contingency_Data WHERE" +
                                        "  POSId = @POSId";
                command.Parameters.AddWithValue("@POSId", posNumero);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long lastNumber = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
                        long documentType = reader.IsDBNull(1) ? 0 : reader.GetInt64(1);
                        long generalDocumentType = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
                        ContingencyDetail sinchro = new ContingencyDetail { lastNumber = Convert.ToInt32(lastNumber), documentType = Convert.ToInt32(documentType), generalDocumentType = Convert.ToInt32(generalDocumentType) };
                        lst.Add(sinchro);
                    }
                    try
                    {
                        LogHelper.LogFacturacionMessage($"Facturante: Fin GetLastNumberCAEA: {string.Join(",", lst)}");
                    }
                    catch { }
                    return lst;
                }
            }
        }

        /// <summary>
        /// Returns null when no row matches the pair. The current-period dates are read without a
        /// NULL check, so a NULL there throws.
        /// </summary>
        private AuthotizationDataCAEA GetAuthotizationDataCAEA(int documentType, int generalDocumentType, int posNumero)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand command = conn.CreateCommand();
                command.CommandText = "SELECT Prefix,LastNumber,AuthorizationCode_Current,ValidFrom_Current,ValidThru_Current,AuthorizationCode_Next,ValidFrom_Next,ValidThru_Next FROM Facturante_Contingency_Data WHERE" +
                                        "  POSId = @POSId AND DocumentType = @DocumentType AND GeneralType = @GeneralType";
                command.Parameters.AddWithValue("@POSId", posNumero);
                command.Parameters.AddWithValue("@DocumentType", documentType);
                command.Parameters.AddWithValue("@GeneralType", generalDocumentType);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        string Prefix = reader.IsDBNull(0) ? null : reader.GetString(0);
                        long LastNumber = reader.IsDBNull(1) ? 0 : reader.GetInt64(1);
                        string authorizationCodeCurrent = reader.IsDBNull(2) ? null : reader.GetString(2);
                        DateTime validFromCurrent = reader.GetDateTime(3);
                        DateTime validFromThruCurrent = reader.GetDateTime(4);
                        string authorizationCodeNext = reader.IsDBNull(5) ? null : reader.GetString(5);
                        DateTime? validFromNext = !reader.IsDBNull(6) ? (DateTime?)reader.GetDateTime(6) : null;
                        DateTime? validFromThruNext = !reader.IsDBNull(7) ? (DateTime?)reader.GetDateTime(7) : null;

                        return new AuthotizationDataCAEA { Prefix = Prefix, LastNumber = LastNumber, authorizationCodeCurrent = authorizationCodeCurrent, validFromCurrent = validFromCurrent, validFromThruCurrent = validFromThruCurrent, authorizationCodeNext = authorizationCodeNext, validFromNext = validFromNext, validFromThruNext = validFromThruNext };
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Retorna la cantidad de comprobantes generados que no se interpretaron por medio de CAE o que no se han impreso.
        /// </summary>
        /// <param name="ReplicationStatusCallBack"></param>
        /// <returns></returns>
        public int GetCantidadFacturasPendientes(Action<string> ReplicationStatusCallBack = null, bool mostrarInfoEmpresa = false)
        {
            // Counts Pendiente rows in the whole queue, across all branches. The callback and
            // mostrarInfoEmpresa are not read.
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    SqlCommand command = conn.CreateCommand();
                    command.CommandText = "SELECT count(*) from ENVIO_PENDIENE_FACTURANTE where Estado=@Estado ";
                    command.Parameters.AddWithValue("@Estado", (int)EstadoCFE.Pendiente);
                    int cantidadEnVentasPendientes = 0;
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            cantidadEnVentasPendientes = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                        }
                        return cantidadEnVentasPendientes;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Actualiza el estado de la Factura a Procesado
        /// </summary>
        /// <param name="idDocumento"></param>
        public void UpdateEstadoFactura(long idDocumento)
        {
            // Marks the document Procesado in ENVIO_PENDIENE_FACTURANTE, only when it is not
            // already, and then in CFE_DATA. Each update runs on its own connection and commits on
            // its own.
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand command = conn.CreateCommand();
                command.CommandText = "UPDATE  ENVIO_PENDIENE_FACTURANTE SET Estado=@Estado where ID_DOCUMENTO=@ID_DOCUMENTO and Estado<>@Estado";
                command.Parameters.AddWithValue("@ID_DOCUMENTO", idDocumento);
                command.Parameters.AddWithValue("@Estado", (int)EstadoCFE.Procesado);
                int cantidadEnVentasPendientes = command.ExecuteNonQuery();
            }

            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand command = conn.CreateCommand();
                command.CommandText = "UPDATE  CFE_DATA SET Estado=@Estado where ID_DOCUMENTO=@ID_DOCUMENTO";
                command.Parameters.AddWithValue("@ID_DOCUMENTO", idDocumento);
                command.Parameters.AddWithValue("@Estado", (int)EstadoCFE.Procesado);
                int cantidadEnVentasPendientes = command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Maps the four type pairs to CAEA labels and returns null for any other pair.
        /// </summary>
        private string ConvertDocumentTypeToNombre(int documentType, int generalDocumentType)
        {
            if (documentType == 1 && generalDocumentType == 1)
                return "CAEA_FA";
            else if (documentType == 1 && generalDocumentType == 2)
                return "CAEA_NCA";
            else if (documentType == 3 && generalDocumentType == 1)
                return "CAEA_FB";
            else if (documentType == 3 && generalDocumentType == 2)
                return "CAEA_NCB";
            else
                return null;
        }
        /// <summary>
        /// Returns null for every document.
        /// </summary>
        public EstadoCFE? GetEstadoFactura(long iD)
        {
            return null;
        }
        /// <summary>
        /// Obtiene el email del cliente.
        /// </summary>
        /// <param name="idCliente"></param>
        /// <returns>Devuelve vacío o email con formato correcto.</returns>
        public string GetMailCliente(long idCliente)
        {
            // Returns "" when the id is 0, the email is missing or NULL, it contains Ñ, it ends
            // with a dot, or MailAddress rejects it. Otherwise it returns the stored email as
            // read.
            if (idCliente == 0) return "";
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand command = conn.CreateCommand();
                command.CommandText = "SELECT Email from Cliente where ID_Cliente=@idCliente ";
                command.Parameters.AddWithValue("@idCliente", idCliente);
                string email = "";
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        email = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    }
                    //Si el email de la factura contiene â del original ó sólo una arroba no es un email.
                    //Si tiene la Ñ que es igual a la arroba Invalida
                    //Si termina con punto tambien es invalido
                    //Esto se ejecutará en estaciones donde realiza el envío a DGI o Sinchromotor
                    //Además la API inválida cargar emails inválidos
                    try
                    {
                        if (email.ToUpper().Contains("Ñ"))//si contiene la ñ
                            return "";
                        if (email.EndsWith("."))//Si termina con punto
                            return "";
                        email.Replace(',', '.');
                        email.Replace("..", ".");
                        email.Replace("+", "");
                        email.Replace("*", "");
                        if (IsMailValid(email))
                            return email;
                        else
                            return "";//Se mantiene vacío, ya que el formatoEmail no concuerda
                    }
                    catch { return ""; }//Si hay problemas con el mail, manda sin email.
                }
            }
        }
        /// <summary>
        /// True when MailAddress can parse the text. Any exception, including one for empty input,
        /// gives false.
        /// </summary>
        private static bool IsMailValid(string email)
        {
            bool isvalid = true;
            try
            {
                MailAddress m = new MailAddress(email);

            }
            catch
            {
                isvalid = false;
            }

            return isvalid;
        }

        /// <summary>
        /// API state ids 1 to 3 map to Procesado and 4 to Rechazado. Any other id throws, and
        /// FirmarFactura wraps that as a BusinessException.
        /// </summary>
        private EstadoCFE ConvertToIPointEstado(int estadoCFE)
        {
            switch (estadoCFE)
            {
                case 1:
                    return EstadoCFE.Procesado;
                case 2:
                    return EstadoCFE.Procesado;
                case 3:
                    return EstadoCFE.Procesado;
                case 4:
                    return EstadoCFE.Rechazado;
                default:
                    throw new ErrorDeProgramacionException(StringUtils.FormatString($"Estado {estadoCFE} no esperado por lo que no se puede covertir a iPoint"));
            }
        }

        /// <summary>
        /// A non-blank CUIT always gives 1, whatever tipoDocCliente says. Otherwise only the four
        /// listed types map, and any other, "RUT" included, throws.
        /// </summary>
        private int ConvertTipoDocumentoCliente(string tipoDocCliente, string CUIT)
        {
            if (!StringUtils.IsNullOrWhiteSpace(CUIT))
                return 1; //CUIT
            switch (tipoDocCliente)
            {
                case "CI-UY":
                    return 3; //"CÉDULA DE IDENTIDAD", // 3 CI-UY
                case "DNI-AR":
                    return 5; //"DOCUMENTO NACIONAL", //	5	DNI-ARG
                case "Pasaporte":
                    return 4; //"PASAPORTE", 
                case "CUIL":
                    return 7; //CUIL, 
                default:
                    throw new ErrorDeProgramacionException(StringUtils.FormatString($"Tipo de Documento de Identidad {tipoDocCliente} no esperado por lo que no se puede covertir a Facturante"));
            }
        }

        /// <summary>
        /// Lines whose text contains REDONDEO and whose tax is zero get code 1. Otherwise the rate
        /// is matched exactly as a double: 21 gives 7 and 10.5 gives 6. Any unlisted rate, such as
        /// 22, throws.
        /// </summary>
        private int ConvertImpuestoToVAT(string textoLinea, double impuestoTasa)
        {
            if (textoLinea != null && textoLinea.ToUpper().Contains("REDONDEO") && impuestoTasa == 0)
                return 1;
            switch (impuestoTasa)
            {
                case 0:
                    return 2; //"Tasa 0%", //IvaTasa = 2
                case 2.5:
                    return 4; //"2, 5 Tasa Mínima", //IvaTasa = 4
                case 5:
                    return 5; //"Tasa Básica", //IvaTasa = 5
                case 10.5:
                    return 6; //"Tasa Mínima", //IvaTasa = 6
                case 21:
                    return 7; //"Tasa General", //IvaTasa = 7
                case 27:
                    return 8; //"Tasa Máxima", //IvaTasa = 8
                default:
                    throw new ErrorDeProgramacionException(StringUtils.FormatString($"Tipo de Impuesto {impuestoTasa} no esperado por lo que no se puede covertir a Facturante"));
            }
        }

        /// <summary>
        /// -1 is what CreateAndSaveDocumentCAEA passes when there is no receiver, and it maps to
        /// "99". The other types map as listed, and anything else throws.
        /// </summary>
        private string ConvertDocumentTypeToTipoDocRecAFIP(int documentType)
        {
            switch (documentType)
            {
                case 1: //CUIT
                    return "80";
                case 3: //CI-UY
                    return "91";
                case 4: //PASAP
                    return "94";
                case 5: //DNI-ARG
                    return "96";
                case 7: //CUIL
                    return "86";
                case -1: //Debería ser la de >100K
                    return "99";
                default:
                    throw new ErrorDeProgramacionException(StringUtils.FormatString($"DocumentType en Receiver {documentType} no esperado por lo que no se puede covertir a AFIP"));
            }
        }

        /// <summary>
        /// UYU and ARS both map to PES. An unknown code throws, which stops the CAEA path for that
        /// invoice.
        /// </summary>
        private string ConvertCodigoMonedaToMonedaAFIP(string codigoMoneda)
        {
            switch (codigoMoneda)
            {
                case "UYU":
                    return "PES";
                case "ARS":
                    return "PES";
                case "USD":
                    return "DOL";
                case "EUR":
                    return "060";
                default:
                    throw new ErrorDeProgramacionException(StringUtils.FormatString($"Código de Moneda {codigoMoneda} no esperado por lo que no se puede covertir a AFIP"));
            }
        }

        /// <summary>
        /// Returns null for any pair other than the four listed.
        /// </summary>
        private string ConvertDocumentTypeToTipoComprobanteAFIP(int documentType, int generalDocumentType)
        {
            if (documentType == 1 && generalDocumentType == 1)
                return "1"; //Factura A
            else if (documentType == 1 && generalDocumentType == 2)
                return "3"; //Nota de crédito A
            else if (documentType == 3 && generalDocumentType == 1)
                return "6"; //Factura B
            else if (documentType == 3 && generalDocumentType == 2)
                return "8"; //Nota de crédito B
            else
                return null;
        }

        #region QR
        /// <summary>
        /// Example: "ab" encodes to "YWI=".
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }
        #endregion

        #endregion



        /// <summary>
        /// Always false, so callers do not ask this signer for the next CFE number.
        /// </summary>
        public bool ImplementsGetSiguienteNumeroCFE()
        {
            return false;
        }

        #region Token

        /// <summary>
        /// Result of getTokenFacturante: an empty token signals contingency, and message says why.
        /// </summary>
        public class ResponseToken
        {
            public string token { get; set; }
            public string message { get; set; }
        }
        #endregion

        #region QR
        /// <summary>
        /// Serialized by JsonConvert with these exact property names to form the QR payload, so
        /// renaming a property changes the JSON key.
        /// </summary>
        public class GenerateQR
        {
            /// <summary>
            /// Default = 1
            /// </summary>
            public int ver { get; set; }
            /// <summary>
            /// Fecha de emisión del comprobante formato AAAA-MM-DD (Siempre tiene que estar entreMFHA y hoy)
            /// </summary>
            public string fecha { get; set; }
            /// <summary>
            /// CUIT del Emisor
            /// </summary>
            public long cuit { get; set; }
            /// <summary>
            /// Punto de venta
            /// </summary>
            public int ptoVta { get; set; }
            /// <summary>
            /// Tipo de comprobante
            /// </summary>
            public string tipoCmp { get; set; }
            /// <summary>
            /// Número de comprobante
            /// </summary>
            public int nroCmp { get; set; }
            /// <summary>
            /// Importe total del comprobante en la moneda indicada en el campo "moneda"
            /// </summary>
            public double importe { get; set; }
            /// <summary>
            /// Código de moneda según especificación del campo "Id" del método FEParamGetTiposMonedas
            /// </summary>
            public string moneda { get; set; }
            /// <summary>
            /// Cotización en pesos argentinos de la moneda utilizada (1 cuando moneda = "PES"
            /// </summary>
            public double ctz { get; set; }
            /// <summary>
            /// Tipo de documento del receptor del comprobante. Ver columna "Cod." del detalle de documentos en la sección "Tipos de documento"
            /// </summary>
            public string tipoDocRec { get; set; }
            /// <summary>
            /// Identificador del documento del comprador (52 - constancia inscripción)
            /// </summary>
            public long nroDocRec { get; set; }
            /// <summary>
            /// "C" cuando el CAE es utilizado para respaldar un comprobante que se emitió a través de la transacción "Generar Comprobantes". "A" cuando el CAE es utilizado para respaldar un comprobante que se emitió a través de la transacción "Generar Comprobantes electrónicos aprobados"
            /// </summary>
            public string tipoCodAut { get; set; }
            /// <summary>
            /// Número de CAE del comprobante
            /// </summary>
            public long codAut { get; set; }
        }
        #endregion

        #region Error
        /// <summary>
        /// One entry of an API error body. GetErrorExceptionWeb checks whether any code equals 500.
        /// </summary>
        public class Error
        {
            public int code { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// Shape of an API error body. Only errors is read in this class.
        /// </summary>
        public class ResponseError
        {
            public int communicationStatus { get; set; }
            public string communicationMsg { get; set; }
            public List<Error> errors { get; set; }
            public object response { get; set; }
            public string StatusDescription { get; set; }
        }

        #endregion

        #region Request consulta, Response
        /// <summary>
        /// Body of the token request. The property names are the JSON keys sent.
        /// </summary>
        public class AuthFacturante
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public int CountryId { get; set; }
        }

        /// <summary>
        /// fiscalAuthorizationCode, authorizedNumber and contingencyReason keep their defaults on
        /// the CAE path and are filled only by CreateAndSaveDocumentCAEA.
        /// </summary>
        public class Detail
        {
            public int pos { get; set; }
            public List<DatesDocument> Dates { get; set; }
            public string fiscalAuthorizationCode { get; set; }
            public int authorizedNumber { get; set; }
            public string contingencyReason { get; set; }
            public string comments { get; set; }
            public List<SellCondition> sellCondition { get; set; }
        }
        /// <summary>
        /// Part of Detail. CreateRequestFirma sends an empty list.
        /// </summary>
        public class SellCondition
        {
            public int ConditionType { get; set; }
            public double Amount { get; set; }
            public int? Installments { get; set; }

        }
        /// <summary>
        /// Propiedad de CAE
        /// </summary>
        public class Settings
        {
            /// <summary>
            /// Left null when e-mail delivery is not requested. It holds delivery method 2 when it
            /// is.
            /// </summary>
            public DeliveryDetails deliveryDetails { get; set; }
        }

        public class DeliveryDetails
        {
            public List<MethodDelivery> Method { get; set; }
        }
        public class MethodDelivery
        {
            public int DeliveryMethod { get; set; }
        }
        /// <summary>
        /// Datos de un CAEA
        /// </summary>
        public class AuthotizationDataCAEA
        {
            /// <summary>
            /// Row of Facturante_Contingency_Data as read by GetAuthotizationDataCAEA. The
            /// validFromThru fields hold the ValidThru columns, and the next-period values may be
            /// null.
            /// </summary>
            public string Prefix { get; set; }
            public long LastNumber { get; set; }
            public string authorizationCodeCurrent { get; set; }
            public DateTime validFromCurrent { get; set; }
            public DateTime validFromThruCurrent { get; set; }
            public string authorizationCodeNext { get; set; }
            public DateTime? validFromNext { get; set; }
            public DateTime? validFromThruNext { get; set; }
        }

        public class DatesDocument
        {
            public int DateType { get; set; }
            public string DateTime { get; set; }
        }

        public class MailReceiver
        {
            public string Mail { get; set; }
            public int RoleId { get; set; }
        }
        /// <summary>
        /// Cliente que representa este comprobante
        /// </summary>
        public class Receiver
        {
            /// <summary>
            /// Tipo de documento : 1	CUIT | 3	CI-UY | 4	PASAP | 5	DNI-ARG
            /// </summary>
            public int documentType { get; set; }
            /// <summary>
            /// Nro de documento
            /// </summary>
            public string documentNumber { get; set; }
            /// <summary>
            /// ej: "Consumidor Final"
            /// </summary>
            public string businessName { get; set; }
            /// <summary>
            /// 1 when a tax registration number is sent and 4 otherwise, unless a credit note
            /// copies the id from its authorized original.
            /// </summary>
            public int taxTreatment { get; set; }
            public List<MailReceiver> Mails { get; set; }

        }
        /// <summary>
        /// Propiedad del Header en el Request
        /// </summary>
        public class Modifications
        {
            /// <summary>
            /// checkRedondeos compares Reason with "Redondeo". Amount is money when AmountType is 1
            /// and a percentage when it is 2. Type 1 is a discount and 2 a surcharge.
            /// </summary>
            public string Reason { get; set; }
            public double Amount { get; set; }
            public int AmountType { get; set; }
            public int Type { get; set; }
        }
        /// <summary>
        /// Propiedad en el Header para tributos
        /// </summary>
        public class Tribute
        {
            /// <summary>
            /// CreateRequestFirma sends at most one tribute, for internal tax, with id 29 and
            /// amountType 1.
            /// </summary>
            public int tributeId { get; set; }
            public double amount { get; set; }
            public double amountAffected { get; set; }
            /// <summary>
            /// Tipo de Venta: 1 Monto - 2 Porcentaje
            /// </summary>
            public int amountType { get; set; }
            public string comment { get; set; }
        }
        /// <summary>
        /// Propiedad Header
        /// </summary>
        public class Header
        {
            /// <summary>
            /// documentType and documentGeneralType come from GetDocumentType and
            /// GetDocumentGeneralType. address is always sent as null.
            /// </summary>
            public int documentType { get; set; }
            public int documentGeneralType { get; set; }
            public Detail detail { get; set; }
            public Settings settings { get; set; }
            public Receiver receiver { get; set; }
            public Address address { get; set; }
            public List<Identification> identification { get; set; }
            public List<OtherAssociation> otherAssociations { get; set; }
            public List<FiscalAssociation> fiscalAssociations { get; set; }
            public List<Modifications> modifications { get; set; }
            public List<Tribute> tributes { get; set; }
        }

        public class Identification
        {
            /// <summary>
            /// Sent with a fixed value of 28, together with the invoice ID as Code.
            /// </summary>
            public int ExternalSoftwareId { get; set; }
            /// <summary>
            /// ID de la Factura
            /// </summary>
            public string Code { get; set; }
            /// <summary>
            /// Main ID
            /// </summary>
            public bool Primary { get; set; }
        }


        /// <summary>
        /// Propiedad en el Request del Item
        /// </summary>
        public class Price
        {
            /// <summary>
            /// Precio unitario del producto
            /// </summary>
            public double unitprice { get; set; }
            /// <summary>
            /// Nullable
            /// </summary>
            public int? priceType { get; set; }
        }

        /// <summary>
        /// Propiedad del Request
        /// </summary>
        public class Item
        {
            /// <summary>
            /// Cantidad del producto que compró en el ticket
            /// </summary>
            public int quantity { get; set; }
            /// <summary>
            /// Descripción del producto
            /// </summary>
            public string description { get; set; }
            /// <summary>
            /// Precio por Producto vendido en el Ticket
            /// </summary>
            public Price price { get; set; }
            /// <summary>
            /// Tasa Básica = 5| Tasa Mínima=6 | Tasa Máxima = 8 | Tasa 0% = 2
            /// </summary>
            public int vat { get; set; }
            /// <summary>
            /// Código del Producto pero tiene que ver con el tipo de Codigo, 
            /// </summary>
            public Code code { get; set; }
            /// <summary>
            /// Propiedades del Producto que tiene que ver con la Promoción y/o las puntos de Bonificacion
            /// </summary>
            public List<Modifications> modifications { get; set; }

        }
        /// <summary>
        /// Propiedad del xml
        /// </summary>
        public class Code
        {
            /// <summary>
            /// Código del producto
            /// </summary>
            public string code { get; set; }
            /// <summary>
            /// Tipo de codigo: 1=GTIN, 7=INT (codigos propios, sku, etc)
            /// </summary>
            public int codeType { get; set; }
        }
        /// <summary>
        /// One request. The list of these is serialized and stored whole in the queue, so a change
        /// to its shape also changes what RequestAPI resends.
        /// </summary>
        public class RequestFirma
        {
            /// <summary>
            /// Cabecera del Request de la API
            /// </summary>
            public Header header { get; set; }
            /// <summary>
            /// Detalle de los Productos que llevo en la compre del Ticket
            /// </summary>
            public List<Item> items { get; set; }
            public List<ContingencyDetail> contingencyDetail { get; set; }
        }

        #endregion

        #region Response

        /// <summary>
        /// Local CAEA counter for one type pair. ToString produces the text logged by
        /// GetLastNumberCAEA.
        /// </summary>
        public class ContingencyDetail
        {
            public int documentType { get; set; }
            public int generalDocumentType { get; set; }
            public int lastNumber { get; set; }
            public override string ToString()
            {
                return $"DocType: {documentType} GeneralDocType: {generalDocumentType} LastNumber: {lastNumber}";
            }
        }
        /// <summary>
        /// internalId appears in the import-error message built by RequestAPI.
        /// </summary>
        public class Identifications
        {
            public int internalId { get; set; }
            public object externalId { get; set; }

        }

        public class Attribute
        {
            public string attribute { get; set; }
            public string value { get; set; }
        }

        /// <summary>
        /// Used for the return association of credit notes and for the ExternalId reference added
        /// to every request.
        /// </summary>
        public class OtherAssociation
        {
            public int TypeId { get; set; }
            public string Name { get; set; }
            public string Reason { get; set; }
            public List<Attribute> Attributes { get; set; }
        }

        /// <summary>
        /// Links a credit note to its original by prefix, type and number.
        /// </summary>
        public class FiscalAssociation
        {
            public int PosPrefix { get; set; }
            public int GeneralDocumentType { get; set; }
            public int DocumentType { get; set; }
            public int Number { get; set; }
        }
        /// <summary>
        /// Datos del Cliente
        /// </summary>
        public class Address
        {
            public string Street { get; set; }
            public string City { get; set; }
            public string State { get; set; }
        }

        /// <summary>
        /// ConvertToIPointEstado maps id, and the state text is compared with AUTHORIZED and TO
        /// AUTHORIZE.
        /// </summary>
        public class State
        {
            public int id { get; set; }
            public string state { get; set; }
        }

        /// <summary>
        /// Array devuelto del CAE a1
        /// Ejemplo,
        /// "fiscalData": {
        ///    "fiscalAuthorizationMode": "CAE",
        ///    "fullNumber": "FA A001-00000139",
        ///    "nationalAuthorizationCode": "71176991606169",
        ///    "nationalAuthorizationCodeExpires": "20/10/2022"
        ///  },
        /// </summary>
        public class FiscalData
        {
            public string fiscalAuthorizationMode { get; set; }
            public string fullNumber { get; set; }
            public string nationalAuthorizationCode { get; set; }
            public string nationalAuthorizationCodeExpires { get; set; }
            public string governmentMessage { get; set; }
            /// <summary>
            /// Takes the text before the first dash, then the word after its first space. "FA
            /// A001-00000139" gives "A001", and a null fullNumber gives "".
            /// </summary>
            public string Serie
            {
                get
                {
                    if (fullNumber == null) return "";
                    return fullNumber.Split('-')[0].Split(' ')[1];
                }
            }
            /// <summary>
            /// Takes the text after the first space, then the part after its first dash. "FA
            /// A001-00000139" gives "00000139", and a null fullNumber gives "0".
            /// </summary>
            public string Numero
            {
                get
                {
                    if (fullNumber == null) return "0";
                    return fullNumber.Split(' ')[1].Split('-')[1];
                }
            }
        }

        /// <summary>
        /// QR URL
        /// </summary>
        public class AccessData
        {
            public string pdfUrl { get; set; }
            public string qrUrl { get; set; }
            public string fiscalQrUrl { get; set; }
        }

        /// <summary>
        /// result is read with as bool?, so only a JSON boolean counts as true or false.
        /// </summary>
        public class ImportResult
        {
            public object result { get; set; }
            public string comment { get; set; }
        }

        /// <summary>
        /// Last number per type pair as returned by the API. SaveLastNumberCAEA keeps only types 1
        /// and 3 and general types 1 and 2.
        /// </summary>
        public class LastNumber
        {
            public int generalType { get; set; }
            public int documentType { get; set; }
            public int lastNumber { get; set; }
        }

        /// <summary>
        /// Lo dejo para el futuro pero no es necesario
        /// </summary>
        public class YourNumber
        {
            public int generalType { get; set; }
            public int documentType { get; set; }
            public int lastNumber { get; set; }
        }

        /// <summary>
        /// Source of the prefix, periods and last numbers that SaveLastNumberCAEA stores.
        /// </summary>
        public class ContingencyPos
        {
            public int id { get; set; }
            public string prefix { get; set; }
            public PeriodAuthotizationCode nextPeriod { get; set; }
            public PeriodAuthotizationCode currentPeriod { get; set; }
            public List<LastNumber> lastNumbers { get; set; }
            public List<YourNumber> yourNumbers { get; set; } //Null
            /// <summary>
            /// Muestra Total de CAEs Emitidos para esta instancia
            /// </summary>
            public string comment { get; set; } //Null
        }

        public class PeriodAuthotizationCode
        {
            public string authorizationCode { get; set; }
            public string validFrom { get; set; }
            public string validThru { get; set; }
        }

        /// <summary>
        /// Only contingencyPos of the first entry is read, in FirmarFacturaFacturante.
        /// </summary>
        public class ContingencyDetailResponse
        {
            public int posId { get; set; }
            public string prefix { get; set; }
            public ContingencyPos contingencyPos { get; set; }
        }

        /// <summary>
        /// Para que recibí esto se tienen que mandar los datos de la facturación en contingencia (CAEAs de todas las POS disponibles)
        /// Este detalle no servirá en la POSId actual, que es la que devuelve el CAEA. Este sirve para el resto de las POS.
        /// </summary>
        public class ContingencyData
        {
            public string comment { get; set; } //Null
            /// <summary>
            /// En una de las instancias de entrada por contigencia daba = 100 por lo que no lo determina de la POS actual
            /// </summary>
            public decimal percentage { get; set; } //Null
            /// <summary>
            /// Esto sólo se devuelve cuando se factura con CAEA. Sirve para saber en qué PDV se facturó para tener el número que le corresponde y luego informar que inserte en la posición correpondiente en la tabla Facturante_Contigency_DifferentPOS y en caso de error en Facturante_Comm_Error
            /// </summary>
            public List<ContingencyDetailResponse> contingencyDetail { get; set; }
        }

        /// <summary>
        /// Same model for API replies and for the document built locally by
        /// CreateAndSaveDocumentCAEA.
        /// </summary>
        public class Document
        {
            public Identifications identifications { get; set; }
            public State state { get; set; }
            public FiscalData fiscalData { get; set; }
            public AccessData accessData { get; set; }
            public ImportResult importResult { get; set; }
            public object dateTimes { get; set; }
            public double total { get; set; }
            public string comments { get; set; }
            public ReceiverDocument receiver { get; set; }
        }

        /// <summary>
        /// ConvertToReceiver reads the numeric documentTypeId and taxTreatmentId, not the text
        /// fields.
        /// </summary>
        public class ReceiverDocument
        {
            public string documentNumber { get; set; }
            public string documentType { get; set; }
            public string businessName { get; set; }
            public int documentTypeId { get; set; }
            public string taxTreatment { get; set; }
            public int taxTreatmentId { get; set; }
        }
        /// <summary>
        /// pendienteEnvio is null in API replies, 1 for CAEA documents issued locally, and -99999
        /// when RequestAPI finds the document already exists.
        /// </summary>
        public class ResponseFirmaDocuments
        {
            public int? pendienteEnvio { get; set; }
            public List<Document> documents { get; set; }
            /// <summary>
            /// Este objeto se arma cuando se factura por CAEA porque contiene los documentos de las contingencias
            /// </summary>
            public ContingencyData contingencyData { get; set; }
        }

        /// <summary>
        /// La clase se llama así. Si se cambia el nombre, ya no deserializa la respuesta de la API.
        /// </summary>
        public class Response
        {
            /// <summary>
            /// Matches the top-level response property of API replies, which JsonConvert fills.
            /// </summary>
            public ResponseFirmaDocuments response { get; set; }
        }
        #endregion

        #region ENVIO_PENDIENE_FACTURANTE

        /// <summary>
        /// One queue row as read by GetDocumentosPendientesASincronizar. JSON holds the
        /// XML_GENERADO column.
        /// </summary>
        public class ENVIO_PENDIENE_FACTURANTE
        {
            public long ID_Documento { get; set; }
            public string JSON { get; set; }
            public int Estado { get; set; }
            public string Mensaje { get; set; }
        }
        #endregion

        #region LastNumberCAEA
        public class LastNumberCAEA
        {
            public long lastNumber { get; set; }
            public int documentType { get; set; }
            public int generalDocumentType { get; set; }
        }
        #endregion

        /// <summary>
        /// Public method whose return type differs from the interface member. It reports through
        /// the callback when one is given and returns null. Callers going through
        /// IFirmadorElectronico reach the explicit implementation below instead.
        /// </summary>
        public List<Tuple<int, int>> MostrarAlertaCAEs(Action<string> ReplicationStatusCallBack)
        {
            if (ReplicationStatusCallBack != null)
            {
                ReplicationStatusCallBack.Invoke("Ninguno de sus CAEs requieren atención");
            }
            return null;
        }

        /// <summary>
        /// Reports through the callback only when one is given, and has no other effect.
        /// </summary>
        public void MostrarAlertaCertificados(Action<string> ReplicationStatusCallBack)
        {
            if (ReplicationStatusCallBack != null)
            {
                ReplicationStatusCallBack.Invoke("Ninguno de sus certificados electronicos requieren atención");
            }
        }

        /// <summary>
        /// Explicit implementation reached through IFirmadorElectronico. It returns null and,
        /// unlike the public method above, does not call the callback.
        /// </summary>
        List<EstadoCAE> IFirmadorElectronico.MostrarAlertaCAEs(Action<string> ReplicationStatusCallBack)
        {
            return null;
        }

        /// <summary>
        /// Obtiene los CAEs por instalación
        /// </summary>
        /// <returns></returns>
        public System.Data.DataTable GetCAEs()
        {
            // Returns null, so callers get no CAE table from this signer.
            return null;
        }

        /// <summary>
        /// Obtiene la información de caducidad de los certificado electrónicos
        /// </summary>
        /// <returns></returns>
        public System.Data.DataTable GetCertificadosElectronicos()
        {
            // Returns null, so callers get no certificate table from this signer.
            return null;
        }

        /// <summary>
        /// Devuelve los CAEs con los vencimientos seteados por tipo de comprobante
        /// </summary>
        /// <returns></returns>
        public List<EstadoCAE> GetEstadoCAEs()
        {
            // Returns null, so callers get no CAE states from this signer.
            return null;
        }
    }
}
