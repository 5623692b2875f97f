// Reemplazo de SQL Server: ejecuta sobre un archivo SQLite el T-SQL que escriben el plug-in y los scripts de esquema.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public enum TipoColumna { BigInt, Int, Bit, DateTime, Float, NVarChar }

    /// <summary>
    /// Resultado de una sentencia: filas (si es una consulta) o cantidad de filas afectadas.
    /// </summary>
    public class Resultado
    {
        public List<string> Nombres = new List<string>();
        public List<TipoColumna> Tipos = new List<TipoColumna>();
        public List<object[]> Filas;
        public int FilasAfectadas;
    }

    public class BaseSqlite : IDisposable
    {
        public const string FormatoFecha = "yyyy-MM-dd HH:mm:ss.fff";
        private const string Ahora = "strftime('%Y-%m-%d %H:%M:%f','now','localtime'";
        private static readonly Regex PalabraInicial = new Regex(@"\G(IF|ELSE|INSERT|UPDATE|DELETE|SELECT|CREATE)\b", RegexOptions.IgnoreCase);
        private readonly SqliteConnection conexion;

        public BaseSqlite(string archivo, IEnumerable<string> scripts)
        {
            bool nueva = !File.Exists(archivo);
            conexion = new SqliteConnection($"Data Source={archivo}");
            conexion.Open();
            if (nueva)
                foreach (var script in scripts)
                    Ejecutar(File.ReadAllText(script), new Dictionary<string, object>());
        }

        /// <summary>
        /// Pasa a SQLite lo propio de T-SQL: esquema dbo, NVARCHAR(MAX) y GETDATE() (con días restados).
        /// </summary>
        public static string Traducir(string sql)
        {
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"NVARCHAR\s*\(\s*MAX\s*\)", "NVARCHAR", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"GETDATE\(\)\s*-\s*([\d.]+)", Ahora + ",'-$1 days')", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"GETDATE\(\)", Ahora + ")", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Separa el lote en sentencias: por ';' o donde empieza una palabra clave fuera de paréntesis.
        /// </summary>
        public static List<string> Separar(string sql)
        {
            var partes = new List<string>();
            var actual = new StringBuilder();
            int nivel = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    int fin = i + 1;
                    while (fin < sql.Length && !(sql[fin] == '\'' && (fin + 1 == sql.Length || sql[fin + 1] != '\'')))
                        fin += sql[fin] == '\'' ? 2 : 1;
                    fin = Math.Min(fin, sql.Length - 1);
                    actual.Append(sql, i, fin - i + 1);
                    i = fin;
                    continue;
                }
                if (c == '(') nivel++;
                else if (c == ')') nivel--;
                // An INSERT ... SELECT written without parentheses is cut into two statements at
                // SELECT, unlike SQL Server, which runs it as one statement.
                bool corte = nivel == 0 && (c == ';' || (char.IsLetter(c) && (i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_' || sql[i - 1] == '@'))
                                                        && PalabraInicial.Match(sql, i).Success));
                if (corte && actual.ToString().Trim().Length > 0)
                {
                    partes.Add(actual.ToString().Trim());
                    actual.Clear();
                }
                if (c != ';') actual.Append(c);
            }
            if (actual.ToString().Trim().Length > 0) partes.Add(actual.ToString().Trim());
            return partes;
        }

        /// <summary>
        /// Ejecuta un lote T-SQL. IF [NOT] EXISTS(...) toma una sola sentencia, con ELSE opcional, como en T-SQL.
        /// </summary>
        public List<Resultado> Ejecutar(string lote, Dictionary<string, object> parametros)
        {
            var resultados = new List<Resultado>();
            var partes = Separar(Traducir(lote));
            for (int i = 0; i < partes.Count; i++)
            {
                if (!partes[i].StartsWith("IF", StringComparison.OrdinalIgnoreCase))
                {
                    resultados.Add(EjecutarSentencia(partes[i], parametros));
                    continue;
                }
                var condicion = EjecutarSentencia("SELECT " + partes[i].Substring(2), parametros);
                bool verdadera = Convert.ToInt64(condicion.Filas[0][0]) != 0;
                string entonces = partes[++i], sino = null;
                if (i + 2 < partes.Count && partes[i + 1].Equals("ELSE", StringComparison.OrdinalIgnoreCase))
                {
                    sino = partes[i + 2];
                    i += 2;
                }
                var elegida = verdadera ? entonces : sino;
                if (elegida != null) resultados.Add(EjecutarSentencia(elegida, parametros));
            }
            return resultados;
        }

        private Resultado EjecutarSentencia(string sentencia, Dictionary<string, object> parametros)
        {
            using var cmd = conexion.CreateCommand();
            cmd.CommandText = sentencia;
            foreach (var p in parametros.Where(p => sentencia.Contains(p.Key, StringComparison.OrdinalIgnoreCase)))
                cmd.Parameters.AddWithValue(p.Key, p.Value switch
                {
                    null => DBNull.Value,
                    DateTime fecha => fecha.ToString(FormatoFecha, CultureInfo.InvariantCulture),
                    bool b => b ? 1 : 0,
                    _ => p.Value
                });
            using var reader = cmd.ExecuteReader();
            var resultado = new Resultado();
            if (reader.FieldCount == 0)
            {
                resultado.FilasAfectadas = reader.RecordsAffected;
                return resultado;
            }
            var declarados = Enumerable.Range(0, reader.FieldCount).Select(c => reader.GetDataTypeName(c).ToUpperInvariant()).ToList();
            var crudas = new List<object[]>();
            while (reader.Read())
            {
                var fila = new object[reader.FieldCount];
                reader.GetValues(fila);
                crudas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
            }
            for (int c = 0; c < reader.FieldCount; c++)
            {
                resultado.Nombres.Add(reader.GetName(c));
                var ejemplo = crudas.Select(f => f[c]).FirstOrDefault(v => v != null);
                // A column without a declared type takes its type from its first non-null value (a
                // long gives bigint, a double gives float, anything else nvarchar), and a column
                // whose values are all null comes out as nvarchar, whereas SQL Server reports the
                // expression's own type whatever the values are.
                resultado.Tipos.Add(resultado.Nombres[c].StartsWith("count(", StringComparison.OrdinalIgnoreCase) ? TipoColumna.Int : declarados[c] switch
                {
                    "BIGINT" => TipoColumna.BigInt,
                    "INT" => TipoColumna.Int,
                    "BIT" => TipoColumna.Bit,
                    "DATETIME" => TipoColumna.DateTime,
                    "NVARCHAR" => TipoColumna.NVarChar,
                    _ => ejemplo is long ? TipoColumna.BigInt : ejemplo is double ? TipoColumna.Float : TipoColumna.NVarChar
                });
            }
            resultado.Filas = crudas.Select(f => f.Select((v, c) => v == null ? null : resultado.Tipos[c] switch
            {
                TipoColumna.BigInt or TipoColumna.Int or TipoColumna.Bit => Convert.ToInt64(v, CultureInfo.InvariantCulture),
                TipoColumna.DateTime => v is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : (object)v,
                TipoColumna.Float => Convert.ToDouble(v, CultureInfo.InvariantCulture),
                _ => Convert.ToString(v, CultureInfo.InvariantCulture)
            }).ToArray()).ToList();
            return resultado;
        }

        public void Dispose() => conexion.Dispose();
    }
}
