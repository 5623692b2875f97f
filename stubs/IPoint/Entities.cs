// Reemplazo del host iPoint: entidades de IPoint.Entities que el POS entrega al plug-in o recibe de él.
using System;
using System.Collections.Generic;
using System.Linq;
using IPoint.Commons.Interfaces;

namespace IPoint.Entities
{
    public enum EstadoCFE
    {
        Pendiente = 1,
        Procesado = 2,
        Rechazado = 3
    }

    public enum TipoMPago
    {
        Efectivo,
        Tarjeta,
        Cheque,
        Transferencia,
        Vale
    }

    public class POS
    {
        public long ID { get; set; }
        public long IDSucursal { get; set; }
        public int? CAEPosID { get; set; }
        public int? CAEAPosID { get; set; }
    }

    public class Sucursal
    {
        public long ID { get; set; }
    }

    public class Empresa
    {
        public long ID { get; set; }
    }

    public static class Factura
    {
        /// <summary>
        /// Combina dos descuentos porcentuales sucesivos: 10 y 10 dan 19.
        /// </summary>
        public static decimal MultipicarDescuentos(decimal descuento1, decimal descuento2)
        {
            return 100m - (100m - descuento1) * (100m - descuento2) / 100m;
        }
    }

    public class FacturaSelectionData : IDocumentoSelectionData
    {
        public long ID { get; set; }
        public long IDSucursal { get; set; }
        public DateTime FechaDocumento { get; set; }
        public string SerieInterna { get; set; }
        public bool TipoDocumentoEsDevolucion { get; set; }
        public string NumRegImpositivo { get; set; }
        public string NroRegImpositivoSucursal { get; set; }
        public FacturaSelectionData FacturaAnulacion { get; set; }
        public long? FacturaAnulacionNumeroInterno { get; set; }

        public long? IDCliente { get; set; }
        public string Cliente { get; set; }
        public string ClienteRUT { get; set; }
        public string ClienteTipoDocIdentidad { get; set; }
        public string ClienteNroDocumento { get; set; }
        public string ClienteNroDocumentoAsNumber => new string((ClienteNroDocumento ?? "").Where(char.IsDigit).ToArray());

        public string MonedaCodigo { get; set; }
        public decimal TotalFinalIVAIncl { get; set; }
        public double DescuentoTotalPorcentaje { get; set; }
        public double DescuentoTotalPorcentajeSinConsiderarVales { get; set; }
        public decimal RedondeoConSigno { get; set; }
        public decimal Redondeo => Math.Abs(RedondeoConSigno);
        public decimal RecargoConSigno { get; set; }
        public decimal Recargo => Math.Abs(RecargoConSigno);
        public string Observaciones { get; set; }

        public List<FacturaLineaSelectionData> Lineas { get; set; } = new List<FacturaLineaSelectionData>();
        public IEnumerable<IFacturaLinea> LineasReales => Lineas;
        public List<MedioPagoSelectionData> MediosPago { get; set; } = new List<MedioPagoSelectionData>();
        public List<MedioPagoSelectionData> MediosPagoSinVale => MediosPago.Where(x => x.TipoMedioPago != TipoMPago.Vale).ToList();

        public decimal GetTotalInteresesPlanesPago() => MediosPago.Sum(x => x.InteresPlanPago);

        public class FacturaLineaSelectionData : IFacturaLinea
        {
            public bool IsValeAutoGenerado { get; set; }
            public bool IsValeMedioPago { get; set; }
            public decimal Cantidad { get; set; }
            public string TextoLinea { get; set; }
            public string CodigoGTIN { get; set; }
            public string CodigoSKU { get; set; }
            public decimal PrecioUnitario { get; set; }
            public decimal Descuento { get; set; }
            public decimal DescuentoUsuarioYPromoReglas { get; set; }
            public decimal TotalLinea { get; set; }
            public decimal ImporteLineaDescIncludios { get; set; }
            public decimal Impuesto { get; set; }
            public decimal ImpuestoInterno { get; set; }
        }

        public class MedioPagoSelectionData
        {
            public TipoMPago TipoMedioPago { get; set; }
            public string MonedaSimbolo { get; set; }
            public decimal Monto { get; set; }
            public string TarjetaNombre { get; set; }
            public int TarjetaCreditoCuotas { get; set; }
            public decimal InteresPlanPago { get; set; }
        }
    }

    public class RetornoFirmaFactura
    {
        public string Serie { get; set; }
        public string Numero { get; set; }
        public string CodSeguridad { get; set; }
        public string URL_QR { get; set; }
        public long Inicio_CAE { get; set; }
        public long Fin_CAE { get; set; }
        public string XML_GENERADO { get; set; }
        public long NumeroAutorizacionCAE { get; set; }
        public DateTime Hora_Firmado { get; set; }
        public DateTime? Vencimiento_CAE { get; set; }
        public int TipoCFE { get; set; }
        public EstadoCFE Estado { get; set; }
    }

    public class RetornoPrintFactura
    {
    }

    public class EstadoCAE
    {
    }
}
