using System;
using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using Licensing;

namespace a
{
    internal static class AppHelper
    {
        /// <summary>
        /// Stands for the program's hidden string table, which this build does not hold: entry n
        /// comes back as a stand-in token, the same for the same n and different for each n. It
        /// is not the entry's text, so formats, paths and names built from it run with the token.
        /// </summary>
        internal static string bmr(int n)
        {
            return "~" + n + "~";
        }

        /// <summary>
        /// MD5 digest, 16 bytes. The licence signature's DigestInfo names MD5.
        /// </summary>
        internal static byte[] bmo(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
                return md5.ComputeHash(data);
        }

        /// <summary>
        /// The symmetric cipher used with 32-byte keys and 16-byte IVs.
        /// </summary>
        internal static SymmetricAlgorithm bmn()
        {
            return new RijndaelManaged();
        }

        internal static string bmv(Assembly assembly)
        {
            return assembly.Location;
        }

        /// <summary>
        /// The command gate: runs the once-per-process licence check. A refusal is already in
        /// ErrorInfo when the check throws, so the command goes on to print it. True once a check
        /// has set a status.
        /// </summary>
        internal static bool bmp(int command)
        {
            try
            {
                EncryptedLicenseProvider.EnsureLicenseValidated();
            }
            catch (LicenseException)
            {
            }
            return EncryptedLicenseProvider.Status != -1;
        }
    }
}
