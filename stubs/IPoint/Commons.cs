// Reemplazo del host iPoint: excepciones, textos y códigos de parámetros de IPoint.Commons.
using System;

namespace IPoint.Commons
{
    /// <summary>
    /// Claves del diccionario de parámetros que el POS entrega al firmador.
    /// </summary>
    public static class ParametrosCodes
    {
        public const string FE_USUARIO = "FE_USUARIO";
        public const string FE_CONTRASEÑA = "FE_CONTRASEÑA";
        public const string FE_PATH_FIRMADOR = "FE_PATH_FIRMADOR";
        public const string FE_TIMEOUT_PING = "FE_TIMEOUT_PING";
        public const string FE_TIMEOUT_FACTURACION = "FE_TIMEOUT_FACTURACION";
        public const string FE_TIEMPO_CONTINGENCIA = "FE_TIEMPO_CONTINGENCIA";
        public const string FE_RECARGO_FACTURA_COMO_ITEM = "FE_RECARGO_FACTURA_COMO_ITEM";
        /// <summary>
        /// Dirección que se pinguea para saber si hay conexión (opcional)
        /// </summary>
        public const string FE_REFERENCIA_PING = "FE_REFERENCIA_PING";
    }
}

namespace IPoint.Commons.Properties
{
    public static class Messages
    {
        public const string DevTarjetaCreditoPromo_Observaciones = "Devolución de compra con tarjeta de crédito en promoción";
    }
}

namespace IPoint.Commons.Exceptions
{
    public enum ExceptionType
    {
        Business,
        Communication,
        Technician
    }

    public class BusinessException : Exception
    {
        public ExceptionType ExceptionType { get; }

        public BusinessException(string message, ExceptionType exceptionType) : base(message)
        {
            ExceptionType = exceptionType;
        }

        public BusinessException(string message, Exception innerException, ExceptionType exceptionType) : base(message, innerException)
        {
            ExceptionType = exceptionType;
        }
    }

    public class ErrorDeProgramacionException : Exception
    {
        public ErrorDeProgramacionException(string message) : base(message)
        {
        }
    }
}
