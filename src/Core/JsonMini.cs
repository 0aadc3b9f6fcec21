using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VentaFacil.Core
{
    /// <summary>
    /// JSON pequeño para los envíos, los acuses y los perfiles de importación.
    ///
    /// Leer da objetos como Dictionary&lt;string, object&gt;, listas como List&lt;object&gt;,
    /// textos como string, true/false como bool y null como null; un número escrito como número
    /// (en un perfil hecho a mano) da long si es entero y decimal si no. Escribir produce una sola
    /// línea y deja los acentos tal cual: Leer(Escribir(x)) devuelve cada texto idéntico.
    /// </summary>
    public static class JsonMini
    {
        public static object Leer(string json)
        {
            var l = new Lector { S = json ?? "" };
            object v = l.Valor();
            // After the one value only spaces, tabs and line breaks may follow, so "[1] x" throws
            // at the x. A null or blank text throws for want of a value.
            l.Espacios();
            if (l.I < l.S.Length) throw l.Error("el fin del texto");
            return v;
        }

        public static string Escribir(object valor)
        {
            var sb = new StringBuilder();
            Escribir(sb, valor);
            return sb.ToString();
        }

        /// <summary>
        /// The order of the tests matters. A string is also IEnumerable, and so is a dictionary, so
        /// both must be matched before the generic list case. Numbers use the invariant culture, so
        /// 3.5m is written as "3.5". A float, a short or any other type not listed throws
        /// ArgumentException.
        /// </summary>
        static void Escribir(StringBuilder sb, object v)
        {
            if (v == null) sb.Append("null");
            else if (v is string s) Texto(sb, s);
            else if (v is bool b) sb.Append(b ? "true" : "false");
            else if (v is int || v is long || v is decimal || v is double)
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            else if (v is IDictionary<string, object> d)
            {
                sb.Append('{');
                bool primero = true;
                // Keys are written in the dictionary's own enumeration order.
                foreach (var kv in d)
                {
                    if (!primero) sb.Append(',');
                    primero = false;
                    Texto(sb, kv.Key);
                    sb.Append(':');
                    Escribir(sb, kv.Value);
                }
                sb.Append('}');
            }
            else if (v is IEnumerable e)
            {
                sb.Append('[');
                bool primero = true;
                foreach (object x in e)
                {
                    if (!primero) sb.Append(',');
                    primero = false;
                    Escribir(sb, x);
                }
                sb.Append(']');
            }
            else throw new ArgumentException("JsonMini no sabe escribir un valor de tipo " + v.GetType().Name + ".");
        }

        static void Texto(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        class Lector
        {
            public string S;
            public int I;

            /// <summary>
            /// Only the four JSON whitespace characters are skipped. Other blanks, such as a
            /// no-break space, reach Valor and are reported there.
            /// </summary>
            public void Espacios()
            {
                while (I < S.Length && (S[I] == ' ' || S[I] == '\t' || S[I] == '\n' || S[I] == '\r')) I++;
            }

            /// <summary>El mensaje dice dónde (línea y columna, como las cuenta un editor) y qué faltaba.</summary>
            public FormatException Error(string esperado, string hay = null)
            {
                int linea = 1, columna = 1;
                for (int k = 0; k < I && k < S.Length; k++)
                    if (S[k] == '\n') { linea++; columna = 1; } else columna++;
                if (hay == null)
                    hay = I >= S.Length ? "el texto se acabó"
                        : S[I] == '\n' || S[I] == '\r' ? "hay un salto de línea"
                        : S[I] < ' ' ? "hay un carácter de control"
                        : "hay «" + S[I] + "»";
                return new FormatException("JSON no válido en la línea " + linea + ", columna " + columna +
                    ": se esperaba " + esperado + " y " + hay + ".");
            }

            /// <summary>
            /// Skips whitespace, then requires c and consumes it. Otherwise it throws without
            /// moving I.
            /// </summary>
            void Pedir(char c, string esperado)
            {
                Espacios();
                if (I >= S.Length || S[I] != c) throw Error(esperado);
                I++;
            }

            public object Valor()
            {
                Espacios();
                if (I >= S.Length) throw Error("un valor");
                char c = S[I];
                if (c == '{') return Objeto();
                if (c == '[') return Lista();
                if (c == '"') return Texto();
                // A number must start with '-' or a digit, so "+1" and ".5" fall through to the
                // keyword checks and throw.
                if (c == '-' || (c >= '0' && c <= '9')) return Numero();
                if (Palabra("true")) return true;
                if (Palabra("false")) return false;
                if (Palabra("null")) return null;
                throw Error("un valor (texto entre comillas, número, objeto { }, lista [ ], true, false o null)");
            }

            bool Palabra(string p)
            {
                // The match is exact and case-sensitive, so "True" is rejected. Nothing is
                // consumed when it fails.
                if (string.CompareOrdinal(S, I, p, 0, p.Length) != 0) return false;
                I += p.Length;
                return true;
            }

            Dictionary<string, object> Objeto()
            {
                var d = new Dictionary<string, object>();
                I++;
                Espacios();
                if (I < S.Length && S[I] == '}') { I++; return d; }
                while (true)
                {
                    Espacios();
                    if (I >= S.Length || S[I] != '"') throw Error("un nombre entre comillas");
                    string clave = Texto();
                    Pedir(':', "«:» después del nombre «" + clave + "»");
                    d[clave] = Valor();
                    Espacios();
                    if (I < S.Length && S[I] == ',') { I++; continue; }
                    Pedir('}', "«,» o «}»");
                    return d;
                }
            }

            List<object> Lista()
            {
                var l = new List<object>();
                I++;
                Espacios();
                if (I < S.Length && S[I] == ']') { I++; return l; }
                while (true)
                {
                    l.Add(Valor());
                    Espacios();
                    if (I < S.Length && S[I] == ',') { I++; continue; }
                    Pedir(']', "«,» o «]»");
                    return l;
                }
            }

            string Texto()
            {
                var sb = new StringBuilder();
                I++;
                while (true)
                {
                    if (I >= S.Length) throw Error("«\"» para cerrar el texto");
                    char c = S[I];
                    if (c == '"') { I++; return sb.ToString(); }
                    if (c < ' ') throw Error("«\"» para cerrar el texto (un salto de línea dentro de un texto se escribe \\n)");
                    I++;
                    if (c != '\\') { sb.Append(c); continue; }
                    if (I >= S.Length) throw Error("una letra después de «\\»");
                    c = S[I++];
                    switch (c)
                    {
                        case '"': case '\\': case '/': sb.Append(c); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            int n;
                            if (I + 4 > S.Length || !int.TryParse(S.Substring(I, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out n))
                                throw Error("cuatro cifras hexadecimales después de «\\u»");
                            sb.Append((char)n);
                            I += 4;
                            break;
                        default:
                            // Steps back so the error points at the letter after the backslash,
                            // not past it.
                            I--;
                            throw Error("\\\" \\\\ \\/ \\b \\f \\n \\r \\t o \\uXXXX después de «\\»");
                    }
                }
            }

            /// <summary>
            /// Takes the longest run of signs, digits, '.', 'e' and 'E'. A run with no '.' or
            /// exponent that fits in a long gives a long, so "12" gives 12L. Anything else goes to
            /// decimal, so "1e3" gives 1000m, and "99999999999999999999" overflows long and also
            /// gives a decimal.
            /// </summary>
            object Numero()
            {
                int ini = I;
                while (I < S.Length && "+-0123456789.eE".IndexOf(S[I]) >= 0) I++;
                string t = S.Substring(ini, I - ini);
                long l;
                decimal d;
                if (t.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
                if (decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                I = ini;
                throw Error("un número como 12 o -3.5 (con punto decimal)", "hay «" + t + "»");
            }
        }
    }
}
