using System;
using System.Security.Cryptography;
using System.Text;

namespace Solrevia.ApplicationBlocks.MultiCacheProviders
{
    public static class CrypterHelper
    {
        /// <summary>
        /// MD5 of the UTF-8 bytes of the input, as hex text
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // Convert.ToHexString gives 32 upper-case hex digits; the key test lowers them before
            // comparing.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        }
    }
}
