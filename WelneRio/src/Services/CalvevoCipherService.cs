using System.Collections.Generic;
using System.Linq;

namespace WelneRio.Services
{
    /// <summary>
    /// Cifrado de passwords por sustitución de dígitos.
    /// 
    /// TABLA DE SUSTITUCIÓN:
    /// 0,1,2,3,4,5,6,7,8,9 -> 4,3,9,6,1,7,8,5,0,2
    ///
    /// Algoritmo: carácter por carácter. Solo los dígitos se transforman. Las letras permanecen.
    /// </summary>
    public static class CalvevoCipherService
    {
        private static readonly Dictionary<char, char> CifradoDigitos = new()
        {
            {'0','4'}, {'1','3'}, {'2','9'}, {'3','6'}, {'4','1'},
            {'5','7'}, {'6','8'}, {'7','5'}, {'8','0'}, {'9','2'}
        };

        /// <summary>
        /// Inverse of the table. ToDictionary needs every cipher value to be unique, or type
        /// initialization throws.
        /// </summary>
        private static readonly Dictionary<char, char> DescifradoDigitos =
            CifradoDigitos.ToDictionary(kv => kv.Value, kv => kv.Key);

        /// <summary>
        /// Cifra un password.
        /// Solo los dígitos se transforman, las letras quedan intactas.
        /// </summary>
        public static string Cifrar(string password)
        {
            // Null input yields an empty string instead of an exception.
            if (string.IsNullOrEmpty(password)) return string.Empty;

            var resultado = new char[password.Length];
            for (int i = 0; i < password.Length; i++)
            {
                char c = password[i];
                // Characters outside the table pass through unchanged, so "a1b0" becomes "a3b4".
                resultado[i] = CifradoDigitos.TryGetValue(c, out char sustituido) ? sustituido : c;
            }
            return new string(resultado);
        }

        /// <summary>
        /// Descifra un password cifrado.
        /// </summary>
        public static string Descifrar(string claveCifrada)
        {
            if (string.IsNullOrEmpty(claveCifrada)) return string.Empty;

            var resultado = new char[claveCifrada.Length];
            for (int i = 0; i < claveCifrada.Length; i++)
            {
                char c = claveCifrada[i];
                // Mapping back through the inverse restores the digits, so Descifrar(Cifrar(x))
                // returns x for any non-null x.
                resultado[i] = DescifradoDigitos.TryGetValue(c, out char sustituido) ? sustituido : c;
            }
            return new string(resultado);
        }

        /// <summary>
        /// Verifica si un password coincide con su clave cifrada.
        /// </summary>
        public static bool Verificar(string password, string claveCifrada)
        {
            // Checks by encrypting the candidate and comparing with ordinal, case-sensitive string
            // equality.
            return Cifrar(password) == claveCifrada;
        }
    }
}
