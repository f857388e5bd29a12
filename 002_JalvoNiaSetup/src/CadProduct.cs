/*
 * Plain mutable record of string and integer fields, with no logic or validation of its own.
 */
namespace JalvoNia.Setup
{
    internal sealed class CadProduct
    {
        /// <summary>
        /// Fields not set by a caller remain null for strings and zero for integers.
        /// </summary>
        public string ProductRoot;
        public string Release;
        public string Profile;
        public string Location;
        public string Name;
        public int Year;
        public int NetMajor;
        public int ExeBits;
        public string Band;
    }
}
