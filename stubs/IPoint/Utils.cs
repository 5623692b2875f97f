// Reemplazo del host iPoint: utilidades de IPoint.Commons.Utils que usa el plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using IPoint.Commons.Exceptions;
using IPoint.Entities;

namespace IPoint.Commons.Utils
{
    public static class StringUtils
    {
        public static bool IsNullOrEmpty(string texto) => string.IsNullOrEmpty(texto);

        public static bool IsNullOrWhiteSpace(string texto) => string.IsNullOrWhiteSpace(texto);

        public static bool IsEmpty<T>(IEnumerable<T> lista) => lista == null || !lista.Any();

        public static string FormatString(string formato, params object[] args) => string.Format(formato, args);

        /// <summary>
        /// Corta el texto al largo máximo, quitando antes los espacios de los extremos si se pide.
        /// </summary>
        public static string LimitMaxLength(string texto, int largoMaximo, bool quitarEspacios)
        {
            if (texto == null) return null;
            if (quitarEspacios) texto = texto.Trim();
            return texto.Length > largoMaximo ? texto.Substring(0, largoMaximo) : texto;
        }

        public static bool IsValidEmail(string email)
        {
            if (IsNullOrWhiteSpace(email)) return false;
            try
            {
                return new MailAddress(email).Address == email.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public static string QuitSpaces_Dots_Dash(string texto) => texto?.Replace(" ", "").Replace(".", "").Replace("-", "");
    }

    public static class LogHelper
    {
        public static void LogFacturacionMessage(string mensaje) => Console.Error.WriteLine($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} {mensaje}");

        public static void LogBusinesException(BusinessException ex, string mensaje) => LogFacturacionMessage($"{mensaje} {ex.ExceptionType}: {ex.Message}");
    }

    /// <summary>
    /// Datos de la aplicación en curso, que el POS carga al iniciar sesión.
    /// </summary>
    public static class ApplicationHelper
    {
        public static string CurrentApplication { get; set; }
        public static Sucursal LoggedSucursal { get; set; }
        public static Empresa LoggedEmpresa { get; set; }

        public static string GetCurrentApplication() => CurrentApplication ?? "iPoint";

        public static bool ISCurrentApplicationNotNull() => CurrentApplication != null;

        public static string GetApplicationVersion() => typeof(ApplicationHelper).Assembly.GetName().Version.ToString();

        public static Sucursal GetLoggedSucursalID() => LoggedSucursal;

        public static Empresa GetLoggedEmpresaID() => LoggedEmpresa;
    }
}
