/*
 * Encrypts and decrypts data with Windows DPAPI at machine scope, and adds hashing, XOR and Base64
 * helpers. InitEnigmaAlgorithm has to run first: it runs the installer migration, then caches two
 * entropy byte arrays in static fields. EncryptBytes always uses the policies entropy.
 * DecryptBytes tries the policies entropy, then the uninstall entropy, then none. The string
 * methods wrap the byte methods with UTF-16 text and Base64. The hash, XOR and Base64 helpers
 * share no state with the DPAPI path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using log4net;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    public static class CryptoUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CryptoUtils));

        /// <summary>
        /// Both arrays are null until InitEnigmaAlgorithm fills them, so an earlier EncryptBytes
        /// call protects with no entropy.
        /// </summary>
        private static byte[] _uninstallRegEntropy = null;
        private static byte[] _policiesRegEntropy = null;

        static CryptoUtils()
        {

        }

        /// <summary>
        /// The migration runs before both reads, so any change it makes to the stored values shows
        /// up in the cached arrays. A second call re-reads both values and replaces the arrays.
        /// </summary>
        public static void InitEnigmaAlgorithm()
        {
            LOG.Debug("Initialize Enigma Algorithm.....");

            //-- Migrate Entropy from Uninstall Reg==> Policies Reg
            TaInstallerUtils.MigrateEntropyFromUnitallRegToPoliciesReg();

            //-- Get Entropy form PoliciesReg
            _policiesRegEntropy = GetEntropyFromPoliciesReg();

            //-- Get Entropy from UninstallReg
            _uninstallRegEntropy = GetEntropyFromUninstallReg();

            LOG.Debug("CryptographyAlgo Initialize successfully.");

        }

        //..................................................................................
        //-- Encyrption
        //..................................................................................
        public static string EncryptString(string input)
        {
            // The text is encoded as UTF-16 here, and DecryptString decodes with the same
            // encoding, so the two must stay paired. A null input throws, because nothing here
            // catches it.
            return Convert.ToBase64String(CryptoUtils.EncryptBytes(Encoding.Unicode.GetBytes(input)));
        }

        public static byte[] EncryptBytes(byte[] input)
        {
            // LocalMachine scope ties the blob to this machine, not to the current user, so any
            // process on the machine that supplies the same entropy can unprotect it.
            DataProtectionScope scope = DataProtectionScope.LocalMachine;

            return ProtectedData.Protect(input, _policiesRegEntropy, scope);
        }

        //..................................................................................
        //-- Decryption
        //..................................................................................

        public static string DecryptString(string encryptedData)
        {
            // Invalid Base64, a null input or any other failure is logged and gives null. A
            // decrypt that yields zero bytes also gives null.
            try
            {
                byte[] decryptedBytes = CryptoUtils.DecryptBytes(Convert.FromBase64String(encryptedData));
                if (decryptedBytes != null && decryptedBytes.Length > 0)
                {
                    return Encoding.Unicode.GetString(decryptedBytes);
                }
            }
            catch (Exception ex)
            {
                LOG.Debug(String.Format("Error while decrypting data :: '{0}'", ex));
            }

            return null; //return null if not able to decrypt.
        }

        public static byte[] DecryptBytes(byte[] encryptedData)
        {
            // The order is fixed: policies entropy, then uninstall entropy, then none. A null or
            // zero-length result counts as a failure and moves on to the next try. When all three
            // fail, the last try's result is returned.
            byte[] decryptedData = CryptoUtils.DecryptBytesUsingPoliciesRegEntropy(encryptedData);
            if (decryptedData != null && decryptedData.Length > 0)
            {
                return decryptedData;
            }
            else
            {
                //-- change entropy with Unistall Reg entropy
                decryptedData = CryptoUtils.DecryptBytesUsingUninstallRegEntropy(encryptedData);
                if (decryptedData != null && decryptedData.Length > 0)
                {
                    return decryptedData;
                }
                else
                {
                    //-- change entropy with Empty entropy;
                    decryptedData = CryptoUtils.DecryptBytesUsingEmptyEntropy(encryptedData);
                    if (decryptedData != null && decryptedData.Length > 0)
                    {
                        return decryptedData;
                    }
                    else
                    {
                        LOG.Debug("Unable to decrypt from predefined entropies, returning Null.");
                    }
                }
            }

            return decryptedData;
        }

        //..................................................................................
        //-- HASH
        //..................................................................................

        /// <summary>
        /// Method to hash the input content using SHA512 algorithm.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>Hashed contnet</returns>
        public static string HashWithSha512(byte[] data)
        {
            // The 64-byte digest comes back as 88 Base64 characters, padding included.
            using (SHA512 hash = new SHA512Managed())
            {
                return Convert.ToBase64String(hash.ComputeHash(data));
            }
        }

        /// <summary>
        /// Method to hash the input using SHA512 algorithm with the given salt
        /// </summary>
        /// <param name="data"></param>
        /// <param name="salt"></param>
        /// <returns>Hashed content</returns>
        public static string HashWithSha512AndSalt(byte[] data, byte[] salt)
        {
            // The salt goes after the data, so data {1,2} with salt {3} hashes {1,2,3}. A check
            // must join the bytes in the same order.
            byte[] content = data.Concat(salt).ToArray();

            using (SHA512 hash = new SHA512Managed())
            {
                return Convert.ToBase64String(hash.ComputeHash(content));
            }
        }

        /// <summary>
        /// Method to hash the given input string using PBKDF2 key deriviation method (along with HMAC SHA1 algorithm). 
        /// </summary>
        /// <param name="password"></param>
        /// <param name="salt"></param>
        /// <param name="work"></param>
        /// <returns></returns>
        public static string SecurePasswordHash(string password, byte[] salt, int work)
        {
            // work is the PBKDF2 iteration count. The 2048 derived bytes become a 2732-character
            // Base64 string. The constructor throws for a salt shorter than eight bytes or for a
            // work value that is not positive.
            using (Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(password, salt, work))
            {
                //-- This value should be kept private.
                byte[] passwordBytes = deriveBytes.GetBytes(2048);

                return Convert.ToBase64String(passwordBytes);
            }
        }
        //..................................................................................
        //-- EncryptDecrypt with Xor
        //..................................................................................

        public static string EncryptWithXor(string text, string key)
        {
            // Each UTF-16 code unit is XORed with the key character at the same position modulo
            // the key length, and the numbers are joined with colons. For example, "AB" (65, 66)
            // with key "A" (65) gives "0:3". An empty key throws DivideByZeroException.
            List<uint> result = new List<uint>();

            for (int i = 0; i < text.Length; i++)
            {
                result.Add((uint)text[i] ^ (uint)key[i % key.Length]);
            }
            return string.Join(":", result);
        }

        public static string DecryptWithXor(string text, string key)
        {
            // This reverses EncryptWithXor, so "0:3" with key "A" gives "AB" again. Any part that
            // is not a number makes uint.Parse throw, and nothing catches it.
            var codes = new List<uint>(text.Split(':').ToList().ConvertAll(s => uint.Parse(s)));

            var decoded = new StringBuilder();

            for (int i = 0; i < codes.Count; i++)
            {
                decoded.Append((char)(codes[i] ^ key[i % key.Length]));
            }

            return decoded.ToString();
        }

        //..................................................................................

        private static byte[] GetEntropyFromUninstallReg()
        {
            // The entropy is the UTF-16 encoding of the stored text. A failed read, or a null
            // value that makes GetBytes throw, is logged and gives an empty array, so
            // initialisation does not stop.
            try
            {
                string strEntropy = TaInstallerUtils.ContentStringFromUninstallReg;
                LOG.Debug("Uninstall Reg Entropy in use.");

                return Encoding.Unicode.GetBytes(strEntropy);
            }
            catch (Exception ex)
            {
                LOG.Error("Error getting Uninstall reg entropy :: " + ex.Message);
            }

            return new byte[] { };
        }

        private static byte[] GetEntropyFromPoliciesReg()
        {
            string strEntropy = null;
            try
            {
                strEntropy = TaInstallerUtils.ContentStringFromPoliciesReg;

                // When nothing is stored, 64 random non-zero bytes are saved as 88 Base64
                // characters. The returned entropy is their UTF-16 encoding, which is 176 bytes.
                if (String.IsNullOrEmpty(strEntropy))
                {
                    LOG.Debug("No Policies Reg Entropy found, creating new entropy");

                    //-------------------------------------------------------------------------
                    // - Generate NOTE
                    //     1. Character Set char range should not be  ( 0x0,0x2530,0x2533 )
                    //     2. This method returns cryptographically strong random bytes.
                    //-------------------------------------------------------------------------
                    RNGCryptoServiceProvider cryptoRandomDataGenerator = new RNGCryptoServiceProvider();

                    int availablebytes = 64;
                    byte[] tempRandom = new byte[availablebytes];
                    cryptoRandomDataGenerator.GetNonZeroBytes(tempRandom);
                    LOG.Warn("Generated new salt.");

                    TaInstallerUtils.ContentStringFromPoliciesReg = (Convert.ToBase64String(tempRandom));
                    // The value is read back through the store, so the cached entropy is what
                    // later runs will load.
                    strEntropy = TaInstallerUtils.ContentStringFromPoliciesReg;

                    LOG.Debug(String.Format("Policies Reg Entropy is going to use '{0}'", tempRandom));

                }
                else
                {
                    LOG.Debug("Get Policies Reg Entropy.");
                }

                return Encoding.Unicode.GetBytes(strEntropy);
            }
            catch (Exception ex)
            {
                LOG.Error("Error getting entropy: " + ex.Message);
            }

            return new byte[] { };
        }

        /// <summary>
        /// The input is trimmed and encoded as ASCII, so outer whitespace does not change the hash
        /// and each non-ASCII character hashes as '?'. A null or empty input throws.
        /// </summary>
        public static string HashWithMD5(string input)
        {
            string result = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(input))
                {
                    input = input.Trim();
                    result = CryptoUtils.HashWithMD5(Encoding.ASCII.GetBytes(input));  //-- Return hashed with MD5
                }
                else
                {
                    throw new Exception("Input string can't be Null or Empty.");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Each of the 16 digest bytes becomes two lowercase hex characters, so byte 10 becomes
        /// "0a" and the result is 32 characters long.
        /// </summary>
        public static string HashWithMD5(byte[] input)
        {
            string result = string.Empty;
            try
            {
                MD5CryptoServiceProvider cryptoService = new MD5CryptoServiceProvider();
                byte[] arrResult = cryptoService.ComputeHash(input);
                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < arrResult.Length; i++)
                {
                    sb.Append(arrResult[i].ToString("x2"));
                }

                result = Convert.ToString(sb);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// This uses UTF-8, unlike the UTF-16 of EncryptString. For example, "hi" encodes to
        /// "aGk=".
        /// </summary>
        public static string Base64Encode(string input)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
        }

        public static string Base64Decode(string encodedData)
        {
            byte[] encodedDataAsBytes = Convert.FromBase64String(encodedData);
            return Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        #region "Private Methods"

        /// <summary>
        /// These wrappers only add a log line. The result, null included, passes through unchanged.
        /// </summary>
        private static byte[] DecryptBytesUsingUninstallRegEntropy(byte[] encryptedData)
        {
            byte[] bytes = CryptoUtils.DecryptBytesUsingEntropy(encryptedData, CryptoUtils._uninstallRegEntropy);
            if (bytes != null && bytes.Length > 0)
            {
                LOG.Debug("Successfully decrypt data using Uninstall Reg entropy.");
            }
            else
            {
                LOG.Debug("Unable to decrypt data using Uninstall Reg entropy.");
            }
            return bytes;
        }

        private static byte[] DecryptBytesUsingPoliciesRegEntropy(byte[] encryptedData)
        {
            byte[] bytes = CryptoUtils.DecryptBytesUsingEntropy(encryptedData, CryptoUtils._policiesRegEntropy);
            if (bytes != null && bytes.Length > 0)
            {
                LOG.Debug("Successfully decrypt data using Policies Reg entropy.");
            }
            else
            {
                LOG.Debug("Unable to decrypt data using Policies Reg entropy.");
            }
            return bytes;
        }

        private static byte[] DecryptBytesUsingEmptyEntropy(byte[] encryptedData)
        {
            byte[] bytes = CryptoUtils.DecryptBytesUsingEntropy(encryptedData, null);
            if (bytes != null && bytes.Length > 0)
            {
                LOG.Debug("Successfully decrypt data using Policies Reg entropy.");
            }
            else
            {
                LOG.Debug("Unable to decrypt data using Policies Reg entropy.");
            }
            return bytes;
        }

        /// <summary>
        /// Unprotect throws when the entropy, scope or machine does not match. Catching that here
        /// lets DecryptBytes go on to its next try.
        /// </summary>
        private static byte[] DecryptBytesUsingEntropy(byte[] encryptedData, byte[] entropy)
        {
            DataProtectionScope scope = DataProtectionScope.LocalMachine;

            try
            {
                return ProtectedData.Unprotect(encryptedData, entropy, scope);
            }
            catch (Exception ex)
            {
                LOG.Debug(String.Format("Error while decrypt byte(s) :: {0}", ex));
            }

            return null;
        }

        #endregion

    }

}
