// Host de ejemplo: lo que hace el POS iPoint alrededor del firmador (crearlo, registrar el documento, guardar su estado).
using System.Collections.Generic;
using System.Data.SqlClient;
using FacturacionElectronica_Facturante;
using IPoint.Commons.Interfaces;
using IPoint.Commons.Utils;
using IPoint.Entities;
using Newtonsoft.Json.Linq;

public static class HostPOS
{
    /// <summary>
    /// Crea el firmador con la cadena de conexión, el POS y los parámetros de la configuración.
    /// </summary>
    public static IFirmadorElectronico CrearFirmador(JObject configuracion)
    {
        var pos = configuracion["POS"].ToObject<POS>();
        ApplicationHelper.CurrentApplication = "iPoint POS";
        ApplicationHelper.LoggedSucursal = new Sucursal { ID = pos.IDSucursal };
        return new EFacturaFacturante(configuracion["Parametros"].ToObject<Dictionary<string, object>>(), (string)configuracion["ConnectionString"], pos);
    }

    /// <summary>
    /// Registra el documento, lo firma y guarda el estado del comprobante, como el POS.
    /// </summary>
    public static RetornoFirmaFactura Firmar(IFirmadorElectronico firmador, string connectionString, FacturaSelectionData factura)
    {
        Ejecutar(connectionString, "IF NOT EXISTS(SELECT 1 FROM Documento WHERE ID_Documento=@id) " +
                                   "INSERT INTO Documento (ID_Documento, ID_Sucursal_Emision, Fecha_Documento) VALUES (@id, @valor, GETDATE())", factura.ID, factura.IDSucursal);
        var retorno = firmador.FirmarFactura(factura);
        Ejecutar(connectionString, "IF NOT EXISTS(SELECT 1 FROM CFE_DATA WHERE ID_DOCUMENTO=@id) INSERT INTO CFE_DATA (ID_DOCUMENTO, Estado) VALUES (@id, @valor) " +
                                   "ELSE UPDATE CFE_DATA SET Estado=@valor WHERE ID_DOCUMENTO=@id", factura.ID, (int)retorno.Estado);
        return retorno;
    }

    private static void Ejecutar(string connectionString, string sql, long id, object valor)
    {
        using (var conn = new SqlConnection(connectionString))
        using (var cmd = new SqlCommand(sql, conn))
        {
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@valor", valor);
            conn.Open();
            cmd.ExecuteNonQuery();
        }
    }
}
