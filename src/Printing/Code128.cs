using System;
using System.Collections.Generic;

namespace VentaFacil.Printing
{
    /// <summary>
    /// Código de barras Code 128 (subconjuntos B y C) para las etiquetas.
    /// Los tramos de dígitos van en el subconjunto C (dos dígitos por símbolo) para que un
    /// EAN-13 quepa en una etiqueta de 58 mm.
    /// </summary>
    public static class Code128
    {
        public const int MaxCaracteres = 40;

        // Anchos barra/espacio de los símbolos 0 a 105; cada uno mide 11 módulos.
        static readonly string[] Patrones =
        {
            "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
            "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
            "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
            "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
            "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
            "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
            "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
            "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
            "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
            "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
            "114131", "311141", "411131", "211412", "211214", "211232"
        };

        // Parada con su barra final (13 módulos).
        const string Parada = "2331112";

        const int CodigoC = 99, CodigoB = 100, InicioB = 104, InicioC = 105;

        /// <summary>De 1 a 40 caracteres ASCII imprimibles (espacio a ~).</summary>
        public static bool Soporta(string texto)
        {
            if (string.IsNullOrEmpty(texto) || texto.Length > MaxCaracteres) return false;
            foreach (char ch in texto)
                if (ch < 32 || ch > 126) return false;
            return true;
        }

        /// <summary>
        /// Módulos del código completo (true = barra): inicio, datos, símbolo de control y parada.
        /// Sin zona de silencio.
        /// </summary>
        public static bool[] Modulos(string texto)
        {
            if (!Soporta(texto)) throw new ArgumentException("El código «" + texto + "» no se puede convertir en Code 128.");

            List<int> valores = Valores(texto);
            // Control: el inicio más cada símbolo por su posición, módulo 103.
            int suma = valores[0];
            for (int i = 1; i < valores.Count; i++) suma += valores[i] * i;
            valores.Add(suma % 103);

            var modulos = new List<bool>();
            foreach (int v in valores) Agregar(modulos, Patrones[v]);
            Agregar(modulos, Parada);
            return modulos.ToArray();
        }

        static void Agregar(List<bool> modulos, string anchos)
        {
            // Los anchos alternan barra y espacio, empezando por barra.
            for (int i = 0; i < anchos.Length; i++)
                for (int k = 0; k < anchos[i] - '0'; k++) modulos.Add(i % 2 == 0);
        }

        static List<int> Valores(string s)
        {
            var v = new List<int>();
            char subconjunto = ' ';
            int i = 0;
            while (i < s.Length)
            {
                int n = 0;
                while (i + n < s.Length && s[i + n] >= '0' && s[i + n] <= '9') n++;

                // Subconjunto C conviene con 4 dígitos o más al inicio o al final, 6 o más en
                // medio, o cuando todo el valor son dígitos en número par.
                bool extremo = i == 0 || i + n == s.Length;
                if (n >= (extremo ? 4 : 6) || (n == s.Length && n % 2 == 0))
                {
                    // Con un número impar de dígitos el primero va en B.
                    if (n % 2 == 1)
                    {
                        Cambiar(v, ref subconjunto, 'B');
                        v.Add(s[i] - 32);
                        i++; n--;
                    }
                    Cambiar(v, ref subconjunto, 'C');
                    for (; n > 0; n -= 2, i += 2) v.Add((s[i] - '0') * 10 + (s[i + 1] - '0'));
                }
                else
                {
                    Cambiar(v, ref subconjunto, 'B');
                    v.Add(s[i] - 32);
                    i++;
                }
            }
            return v;
        }

        static void Cambiar(List<int> v, ref char actual, char nuevo)
        {
            if (actual == nuevo) return;
            if (actual == ' ') v.Add(nuevo == 'C' ? InicioC : InicioB);
            else v.Add(nuevo == 'C' ? CodigoC : CodigoB);
            actual = nuevo;
        }
    }
}
