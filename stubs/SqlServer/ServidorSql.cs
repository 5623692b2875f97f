// Reemplazo de SQL Server: atiende en 127.0.0.1 el protocolo TDS 7.4 que habla System.Data.SqlClient (sin cifrado),
// y ejecuta los lotes y las llamadas a sp_executesql sobre BaseSqlite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SqlServerStub
{
    public class ServidorSql : IDisposable
    {
        private const int TamanoPaquete = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime Base1900 = new DateTime(1900, 1, 1);
        private readonly TcpListener escucha;
        private readonly BaseSqlite baseDatos;
        private readonly List<TcpClient> clientes = new List<TcpClient>();

        public int Puerto => ((IPEndPoint)escucha.LocalEndpoint).Port;

        public ServidorSql(int puerto, string archivo, params string[] scripts)
        {
            baseDatos = new BaseSqlite(archivo, scripts);
            escucha = new TcpListener(IPAddress.Loopback, puerto);
            escucha.Start();
            Task.Run(Aceptar);
        }

        private async Task Aceptar()
        {
            while (true)
            {
                TcpClient cliente;
                try { cliente = await escucha.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                lock (clientes) clientes.Add(cliente);
                _ = Task.Run(() => Atender(cliente));
            }
        }

        private void Atender(TcpClient cliente)
        {
            try
            {
                using var red = cliente.GetStream();
                while (LeerMensaje(red, out byte tipo) is byte[] datos)
                {
                    switch (tipo)
                    {
                        case 0x12: // PRELOGIN: versión 16.0, cifrado NOT_SUP, instancia OK, sin MARS
                            Enviar(red, new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                                                     16, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00 });
                            break;
                        case 0x10: // LOGIN7: se acepta cualquier usuario y contraseña
                            Enviar(red, RespuestaLogin(datos));
                            break;
                        case 0x01: // SQL Batch
                        case 0x03: // RPC
                            Enviar(red, Responder(datos, tipo == 0x03));
                            break;
                        default: // Attention y otros
                            Enviar(red, Tokens(w => Done(w, 0xFD, 0x20, 0, 0)));
                            break;
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (clientes) clientes.Remove(cliente);
                cliente.Dispose();
            }
        }

        private static byte[] LeerMensaje(Stream red, out byte tipo)
        {
            var mensaje = new MemoryStream();
            tipo = 0;
            while (true)
            {
                var cabecera = LeerExacto(red, 8);
                if (cabecera == null) return null;
                tipo = cabecera[0];
                var datos = LeerExacto(red, ((cabecera[2] << 8) | cabecera[3]) - 8);
                if (datos == null) return null;
                mensaje.Write(datos);
                if ((cabecera[1] & 0x01) != 0) return mensaje.ToArray();
            }
        }

        private static byte[] LeerExacto(Stream red, int largo)
        {
            var buffer = new byte[largo];
            for (int leido = 0, n; leido < largo; leido += n)
                if ((n = red.Read(buffer, leido, largo - leido)) == 0) return null;
            return buffer;
        }

        /// <summary>
        /// Envía una respuesta tabular (tipo 0x04) en paquetes del tamaño negociado.
        /// </summary>
        private static void Enviar(Stream red, byte[] datos)
        {
            byte id = 1;
            int maximo = TamanoPaquete - 8;
            for (int p = 0; p == 0 || p < datos.Length; p += maximo)
            {
                int largo = Math.Min(maximo, datos.Length - p);
                bool ultimo = p + largo >= datos.Length;
                red.Write(new byte[] { 0x04, (byte)(ultimo ? 1 : 0), (byte)((largo + 8) >> 8), (byte)(largo + 8), 0, 0, id++, 0 });
                red.Write(datos, p, largo);
            }
        }

        private static byte[] Tokens(Action<BinaryWriter> escribir)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
                escribir(w);
            return ms.ToArray();
        }

        private static byte[] RespuestaLogin(byte[] login)
        {
            // The database named in LOGIN7 is reported back as the current one without any check,
            // while SQL Server fails the login when that database does not exist.
            string baseDatos = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            const string programa = "Microsoft SQL Server";
            return Tokens(w =>
            {
                EnvChange(w, 1, baseDatos, "master");
                w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
                w.Write((byte)0xAD); w.Write((ushort)(10 + programa.Length * 2)); w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarChar(w, programa); w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
                // The packet size is always 4096, whatever size LOGIN7 asks for, while SQL Server
                // takes the size the client requests within its limits.
                EnvChange(w, 4, TamanoPaquete.ToString(), TamanoPaquete.ToString());
                Done(w, 0xFD, 0, 0, 0);
            });
        }

        /// <summary>
        /// Ejecuta un SQL Batch o un RPC a sp_executesql y arma los tokens de respuesta; un error vuelve como token ERROR.
        /// </summary>
        private byte[] Responder(byte[] datos, bool rpc)
        {
            return Tokens(w =>
            {
                bool error = false;
                try
                {
                    int p = BitConverter.ToInt32(datos, 0); // ALL_HEADERS
                    string sql;
                    var parametros = new Dictionary<string, object>();
                    if (rpc)
                    {
                        var valores = LeerParametros(datos, p);
                        sql = (string)valores[0].Value;
                        foreach (var v in valores.Skip(2)) parametros[v.Key] = v.Value;
                    }
                    else
                        sql = Encoding.Unicode.GetString(datos, p, datos.Length - p);
                    List<Resultado> resultados;
                    lock (baseDatos) resultados = baseDatos.Ejecutar(sql, parametros);
                    foreach (var r in resultados)
                    {
                        if (r.Filas != null) EscribirFilas(w, r);
                        Done(w, rpc ? (byte)0xFF : (byte)0xFD, 0x11, r.Filas != null ? (ushort)0xC1 : (ushort)0, r.Filas?.Count ?? r.FilasAfectadas);
                    }
                }
                catch (Exception e)
                {
                    error = true;
                    // Every failure comes back as error number 50000, state 1, class 16, with the
                    // SQLite exception text, unlike SQL Server, which sends its own number and
                    // severity for each kind of error.
                    w.Write((byte)0xAA);
                    w.Write((ushort)(4 + 1 + 1 + 2 + e.Message.Length * 2 + 1 + 1 + 4));
                    w.Write(50000); w.Write((byte)1); w.Write((byte)16);
                    w.Write((ushort)e.Message.Length); w.Write(Encoding.Unicode.GetBytes(e.Message));
                    w.Write((byte)0); w.Write((byte)0); w.Write(1);
                }
                if (rpc)
                {
                    w.Write((byte)0x79); w.Write(0);
                }
                Done(w, rpc ? (byte)0xFE : (byte)0xFD, error ? (ushort)0x02 : (ushort)0, 0, 0);
            });
        }

        /// <summary>
        /// Lee los parámetros de un RPC: nombre y valor de cada uno (int, bigint, bit, datetime, float, nvarchar y nvarchar(max)).
        /// </summary>
        private static List<KeyValuePair<string, object>> LeerParametros(byte[] d, int p)
        {
            p += BitConverter.ToUInt16(d, p) == 0xFFFF ? 4 : 2 + BitConverter.ToUInt16(d, p) * 2; // ProcID o nombre
            p += 2; // OptionFlags
            var valores = new List<KeyValuePair<string, object>>();
            while (p < d.Length)
            {
                string nombre = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
                p += 1 + d[p] * 2 + 1; // nombre y StatusFlags
                byte tipo = d[p++];
                object valor = null;
                if (tipo == 0x26 || tipo == 0x68 || tipo == 0x6F || tipo == 0x6D)
                {
                    int largo = d[++p];
                    p++;
                    if (largo > 0)
                        valor = tipo == 0x68 ? d[p] != 0
                              : tipo == 0x6F ? Base1900.AddDays(BitConverter.ToInt32(d, p)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, p + 4) * 10 / 3.0))
                              : tipo == 0x6D ? (largo == 8 ? BitConverter.ToDouble(d, p) : BitConverter.ToSingle(d, p))
                              : largo == 8 ? BitConverter.ToInt64(d, p) : largo == 4 ? BitConverter.ToInt32(d, p) : largo == 2 ? BitConverter.ToInt16(d, p) : (object)d[p];
                    p += largo;
                }
                else if (tipo == 0xE7 || tipo == 0xEF || tipo == 0xA7 || tipo == 0xAF)
                {
                    bool max = BitConverter.ToUInt16(d, p) == 0xFFFF;
                    p += 2 + 5;
                    var bytes = new MemoryStream();
                    if (max && BitConverter.ToUInt64(d, p) != ulong.MaxValue)
                    {
                        for (p += 8; BitConverter.ToUInt32(d, p) > 0; p += 4 + BitConverter.ToInt32(d, p))
                            bytes.Write(d, p + 4, BitConverter.ToInt32(d, p));
                        valor = bytes;
                    }
                    else if (!max && BitConverter.ToUInt16(d, p) != 0xFFFF)
                    {
                        bytes.Write(d, p + 2, BitConverter.ToUInt16(d, p));
                        valor = bytes;
                    }
                    p += max ? (valor == null ? 8 : 4) : 2 + (int)bytes.Length;
                    if (valor != null)
                        valor = (tipo == 0xE7 || tipo == 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(bytes.ToArray());
                }
                else
                    throw new NotSupportedException($"Tipo de parámetro TDS 0x{tipo:X2} no soportado");
                valores.Add(new KeyValuePair<string, object>(nombre, valor));
            }
            return valores;
        }

        private static void EscribirFilas(BinaryWriter w, Resultado r)
        {
            int columnas = r.Nombres.Count;
            // A text column is described as nvarchar(max) only when some value in this result has
            // more than 4000 characters, and as nvarchar(4000) otherwise, whereas SQL Server
            // describes the column by its declared type.
            var esMax = Enumerable.Range(0, columnas).Select(c => r.Filas.Any(f => f[c] is string s && s.Length > 4000)).ToArray();
            w.Write((byte)0x81); w.Write((ushort)columnas);
            for (int c = 0; c < columnas; c++)
            {
                w.Write(0u); w.Write((ushort)0x0001); // UserType, Flags: nullable
                switch (r.Tipos[c])
                {
                    case TipoColumna.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                    case TipoColumna.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                    case TipoColumna.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                    case TipoColumna.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                    case TipoColumna.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                    default: w.Write((byte)0xE7); w.Write(esMax[c] ? (ushort)0xFFFF : (ushort)8000); w.Write(Collation); break;
                }
                BVarChar(w, r.Nombres[c]);
            }
            foreach (var fila in r.Filas)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < columnas; c++)
                {
                    object v = fila[c];
                    if (r.Tipos[c] == TipoColumna.NVarChar)
                    {
                        var bytes = v == null ? null : Encoding.Unicode.GetBytes((string)v);
                        if (!esMax[c])
                            w.Write(bytes == null ? (ushort)0xFFFF : (ushort)bytes.Length);
                        else
                        {
                            w.Write(bytes == null ? ulong.MaxValue : (ulong)bytes.Length);
                            if (bytes?.Length > 0) w.Write((uint)bytes.Length);
                        }
                        if (bytes != null) w.Write(bytes);
                        if (esMax[c] && bytes != null) w.Write(0u);
                    }
                    else if (v == null) w.Write((byte)0);
                    else if (r.Tipos[c] == TipoColumna.BigInt) { w.Write((byte)8); w.Write((long)v); }
                    else if (r.Tipos[c] == TipoColumna.Int) { w.Write((byte)4); w.Write((int)(long)v); }
                    else if (r.Tipos[c] == TipoColumna.Bit) { w.Write((byte)1); w.Write((byte)((long)v != 0 ? 1 : 0)); }
                    else if (r.Tipos[c] == TipoColumna.Float) { w.Write((byte)8); w.Write((double)v); }
                    else
                    {
                        var fecha = (DateTime)v;
                        w.Write((byte)8); w.Write((fecha.Date - Base1900).Days); w.Write((uint)Math.Round(fecha.TimeOfDay.TotalMilliseconds * 0.3));
                    }
                }
            }
        }

        private static void Done(BinaryWriter w, byte token, ushort estado, ushort comando, long filas)
        {
            w.Write(token); w.Write(estado); w.Write(comando); w.Write(filas);
        }

        private static void EnvChange(BinaryWriter w, byte tipo, string nuevo, string anterior)
        {
            w.Write((byte)0xE3); w.Write((ushort)(3 + (nuevo.Length + anterior.Length) * 2)); w.Write(tipo);
            BVarChar(w, nuevo); BVarChar(w, anterior);
        }

        private static void BVarChar(BinaryWriter w, string texto)
        {
            w.Write((byte)texto.Length); w.Write(Encoding.Unicode.GetBytes(texto));
        }

        public void Dispose()
        {
            escucha.Stop();
            lock (clientes) clientes.ForEach(c => c.Dispose());
            lock (baseDatos) baseDatos.Dispose();
        }
    }
}
