// Reemplazo del host iPoint: interfaces de IPoint.Commons.Interfaces que usa el plug-in.
using System;
using System.Collections.Generic;
using System.Data;
using IPoint.Entities;

namespace IPoint.Commons.Interfaces
{
    public interface IDocumentoSelectionData
    {
        long ID { get; }
    }

    public interface IFactura
    {
    }

    public interface IFacturaLinea
    {
        bool IsValeAutoGenerado { get; }
        bool IsValeMedioPago { get; }
        decimal TotalLinea { get; }
        decimal Descuento { get; }
        decimal DescuentoUsuarioYPromoReglas { get; }
        decimal Cantidad { get; }
        string TextoLinea { get; }
        decimal PrecioUnitario { get; }
        string CodigoGTIN { get; }
        string CodigoSKU { get; }
        decimal Impuesto { get; }
    }

    /// <summary>
    /// Firmador de comprobantes electrónicos que el POS carga y llama.
    /// </summary>
    public interface IFirmadorElectronico
    {
        void DeleteFactura(long idDocumento, bool controlarFacturaNoFirmada);
        DateTime? GetMinFechaComprobanteEFacturaSinSincro();
        void SolicitarCAES(List<Tuple<int, int>> LstTipoCFE, string ruc, Action<string> ReplicationStatusCallBack = null);
        RetornoFirmaFactura FirmarFactura(IDocumentoSelectionData documento);
        RetornoPrintFactura GetSiguienteNumeroCFE(IFactura factura);
        void EnvioFacturasPendientes(Action<string> ReplicationStatusCallBack = null);
        bool FirmadorRangoCAEsPorInstalacion();
        void MarcarFacturaParaNoFirmar(long iD);
        int GetCantidadFacturasPendientes(Action<string> ReplicationStatusCallBack = null, bool mostrarInfoEmpresa = false);
        void UpdateEstadoFactura(long idDocumento);
        EstadoCFE? GetEstadoFactura(long iD);
        string GetMailCliente(long idCliente);
        bool ImplementsGetSiguienteNumeroCFE();
        List<EstadoCAE> MostrarAlertaCAEs(Action<string> ReplicationStatusCallBack);
        void MostrarAlertaCertificados(Action<string> ReplicationStatusCallBack);
        DataTable GetCAEs();
        DataTable GetCertificadosElectronicos();
        List<EstadoCAE> GetEstadoCAEs();
    }
}
