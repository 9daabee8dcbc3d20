/*
 * Counts license uses and acts when a limit is reached, and provides an RSA key type that does raw
 * modular exponentiation and checks signatures. LicenseHolder.CheckUsage takes the provider-wide
 * SyncRoot lock, raises and stores the usage level, and once the level reaches
 * Options.ReleaseNumber raises an expiry event, may remove files, shows a message and may end the
 * process. RsaPublicKey keeps its key parts as RsaKeyComponent values loaded by FromXmlString or
 * ImportParameters. VerifyPkcs1Signature runs a signature through EncryptWithPublicKey and checks
 * the block against Md5DigestInfoPrefix and the hash.
 */
using System;
using System.Management;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Security;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Diagnostics;
using System.ServiceModel.Channels;
using a;

namespace Licensing
{
    internal partial class EncryptedLicenseProvider : LicenseProvider
    {
        private partial class LicenseHolder
        {
            static LicenseHolder()
            {
            }

            /// <summary>
            /// Runs one usage step under EncryptedLicenseProvider.SyncRoot, so concurrent calls
            /// change Usage.LicenseLevel and State.TimeoutSeconds one at a time. The expiry steps
            /// run only once the level is at least Options.ReleaseNumber. For example, with
            /// ReleaseNumber 5, the call that moves the level from 4 to 5 is the first to reach
            /// them.
            /// </summary>
            internal void CheckUsage(object state)
            {
                int num;
                string text;
                bool flag = false;
                object obj = default;
                try
                {
                    // The ref flag form sets flag only if the lock is taken, and the finally block
                    // exits only then, so a failed Enter never leads to an unmatched Exit.
                    Monitor.Enter(obj = EncryptedLicenseProvider.SyncRoot, ref flag);
                    Usage.LicenseLevel++;
                    RuntimeServices.Host.GetCurrent().UpdateUsageCount(Usage.LicenseLevel);
                    // The license is stored right after the increment, so the new count is kept
                    // even if the limit handling below throws or ends the process.
                    EncryptedLicenseProvider.StoreLicense(ref Usage, checkedType, true, null);
                    if (Usage.LicenseLevel >= Options.ReleaseNumber)
                    {
                        // counted lets this holder add to State.TimeoutSeconds at most once,
                        // however many later calls land past the limit.
                        if (!counted)
                        {
                            State.TimeoutSeconds++;
                            counted = true;
                        }
                        // A team license expires only when TimeoutSeconds has reached
                        // IntervalSeconds. Any other license expires as soon as TimeoutSeconds is
                        // positive, which the increment above brings about if it started at zero.
                        if ((Options.IsTeamLicense && State.IntervalSeconds <= State.TimeoutSeconds) || (!Options.IsTeamLicense && State.TimeoutSeconds > 0))
                        {
                            if (Options != null && Options.IsSupportIncluded)
                                RuntimeServices.Host.GetCurrent().RaiseEvent(RuntimeServices.RuntimeEvent.SupportLicenseExpired);
                            else
                                RuntimeServices.Host.GetCurrent().RaiseEvent(RuntimeServices.RuntimeEvent.LicenseExpired);
                            if (RuntimeServices.Host.GetCurrent().GetLockType() == RuntimeServices.LockType.HDD)
                                RuntimeServices.Host.GetCurrent().RemoveInstalledFiles(RuntimeServices.Host.GetCurrent().GetInstallPath());
                            if (RuntimeServices.Host.GetCurrent().GetLockType() == RuntimeServices.LockType.ExternalAssembly)
                                RuntimeServices.Host.GetCurrent().RemoveExternalAssembly(RuntimeServices.Host.GetCurrent().GetInstallPath());
                            ExpiryTimer.Dispose();
                            if (Options.IsGovernment)
                            {
                                // In this branch the level is at least ReleaseNumber, so the
                                // difference is zero or negative and the clamp makes it 0. For
                                // example, ReleaseNumber 5 and level 6 give -1, stored as 0.
                                num = Options.ReleaseNumber - Usage.LicenseLevel;
                                if (num < 0)
                                    num = 0;
                                // ForumUrl serves as a message template. Its three placeholders
                                // receive the current level, the maximum and the remaining count.
                                text = Options.ForumUrl;
                                text = text.Replace(EncryptedLicenseProvider.MessagePlaceholders.LanguageKey, Usage.LicenseLevel.ToString());
                                text = text.Replace(EncryptedLicenseProvider.MessagePlaceholders.MaximumKey, Options.ReleaseNumber.ToString());
                                text = text.Replace(EncryptedLicenseProvider.MessagePlaceholders.RegistrationKey, num.ToString());
                                if (Options.ShowSplash)
                                {
                                    // When IsLicensed is set, a reminder timer starts with Status
                                    // as its due time and repeats every 30000 ms.
                                    if (EncryptedLicenseProvider.IsLicensed)
                                        EncryptedLicenseProvider.ReminderTask.reminderTimer = new Timer(new ReminderTask().OnReminderTick, null, EncryptedLicenseProvider.Status, 30000);
                                    try
                                    {
                                        // Disables the main window while the message shows. Any
                                        // exception is swallowed so the message is still shown.
                                        EncryptedLicenseProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                                    }
                                    catch
                                    {
                                    }
                                }
                                EncryptedLicenseProvider.ShowMessage(text);
                            }
                            if (Options.ShowSplash)
                            {
                                try
                                {
                                    // Calls EncryptedLicenseProvider.TerminateProcess on the
                                    // current process. Failures are swallowed, so control still
                                    // reaches the finally block and the lock is released.
                                    EncryptedLicenseProvider.TerminateProcess(EncryptedLicenseProvider.GetCurrentProcess(), 1);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (flag)
                        Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// The attribute makes LicenseManager.Validate on this type ask EncryptedLicenseProvider
        /// for a license, and Validate throws LicenseException when none is granted.
        /// </summary>
        [LicenseProvider(typeof(EncryptedLicenseProvider))]
        private class LicenseValidator
        {
            private void ValidateLicense()
            {
                LicenseManager.Validate(typeof(LicenseValidator));
            }

            public LicenseValidator()
            {
            }
        }

        /// <summary>
        /// Holds the licensed instance and the key string given at construction; Dispose releases
        /// nothing.
        /// </summary>
        private class ProviderLicense : License
        {
            public ProviderLicense(object instance, string key)
            {
                licensedObject = instance;
                keyValue = key;
            }

            public override string LicenseKey
            {
                get
                {
                    return keyValue;
                }
            }

            public override void Dispose()
            {
            }

            private object licensedObject;

            private string keyValue;
        }

        /// <summary>
        /// RSA subclass that works on raw blocks of exactly KeyBytes bytes and adds no padding of
        /// its own.
        /// </summary>
        internal class RsaPublicKey : RSA
        {
            static RsaPublicKey()
            {
                Md5DigestInfoPrefix = new byte[] { 48, 32, 48, 12, 6, 8, 42, 134, 72, 134, 247, 13, 2, 0, 5, 0, 4, 16 };
            }

            public RsaPublicKey()
            {
                KeyBytes = 256;
            }

            public RsaPublicKey(int keySize)
            {
                // Integer division drops any remainder: 1024 gives 128 bytes, and 1030 also gives
                // 128.
                KeyBytes = keySize / 8;
            }

            /// <summary>
            /// Every component is cleared first, so an element missing from the XML leaves that
            /// component null rather than keeping a value from an earlier key.
            /// </summary>
            public override void FromXmlString(string xmlString)
            {
                StringReader stringReader = new StringReader(xmlString);
                XmlTextReader xmlTextReader = new XmlTextReader(stringReader);
                RsaKeyComponent cleared = null;
                PrivateExponent = null;
                Modulus = (PublicExponent = (PrimeP = (PrimeQ = (ExponentP = (ExponentQ = (InverseQ = cleared))))));
                while (true)
                {
                    // MoveToContent skips whitespace and comments. End of input (None) returns
                    // normally, while any node other than an element or end element, such as stray
                    // text, leaves the loop and reaches the ArgumentException.
                    XmlNodeType xmlNodeType = xmlTextReader.MoveToContent();
                    if (xmlNodeType != XmlNodeType.None)
                    {
                        if (xmlNodeType != XmlNodeType.Element)
                        {
                            if (xmlNodeType != XmlNodeType.EndElement)
                            {
                                break;
                            }
                            xmlTextReader.ReadEndElement();
                        }
                        else
                        {
                            string elementName = xmlTextReader.Name;
                            if (ReadXmlBigInteger(xmlTextReader, elementName, AppHelper.bmr(5644), ref Modulus))
                            {
                                continue;
                            }
                            if (ReadXmlBigInteger(xmlTextReader, elementName, AppHelper.bmr(5648), ref PublicExponent))
                            {
                                continue;
                            }
                            if (ReadXmlBigInteger(xmlTextReader, elementName, AppHelper.bmr(2332), ref PrimeP))
                            {
                                continue;
                            }
                            if (ReadXmlBigInteger(xmlTextReader, elementName, AppHelper.bmr(2128), ref PrimeQ))
                            {
                                continue;
                            }
                            if (ReadXmlBigInteger(xmlTextReader, elementName, AppHelper.bmr(5652), ref ExponentP))
                            {
                                continue;
                            }
                            if (ReadXmlBigInteger(xmlTextReader, elementName, AppHelper.bmr(5656), ref ExponentQ))
                            {
                                continue;
                            }
                            if (ReadXmlBigInteger(xmlTextReader, elementName, AppHelper.bmr(5660), ref InverseQ))
                            {
                                continue;
                            }
                            if (ReadXmlBigInteger(xmlTextReader, elementName, AppHelper.bmr(1968), ref PrivateExponent))
                            {
                                continue;
                            }
                            // An element that matches no component, such as a wrapper element, has
                            // its direct text read and discarded. ReadString stops at the next
                            // markup, so child elements are still visited.
                            xmlTextReader.ReadString();
                            continue;
                        }
                    }
                    return;
                }
                throw new ArgumentException();
            }

            /// <summary>
            /// Modulus and exponent are always wrapped, while each private part becomes null when
            /// its array is null. A public-only parameter set therefore gives a key that can
            /// encrypt and verify but not decrypt.
            /// </summary>
            public override void ImportParameters(RSAParameters parameters)
            {
                Modulus = new RsaKeyComponent(parameters.Modulus);
                PublicExponent = new RsaKeyComponent(parameters.Exponent);
                PrimeP = ((!ReferenceEquals(parameters.P, null)) ? new RsaKeyComponent(parameters.P) : null);
                PrimeQ = ((!ReferenceEquals(parameters.Q, null)) ? new RsaKeyComponent(parameters.Q) : null);
                ExponentP = ((!ReferenceEquals(parameters.DP, null)) ? new RsaKeyComponent(parameters.DP) : null);
                ExponentQ = ((!ReferenceEquals(parameters.DQ, null)) ? new RsaKeyComponent(parameters.DQ) : null);
                InverseQ = ((!ReferenceEquals(parameters.InverseQ, null)) ? new RsaKeyComponent(parameters.InverseQ) : null);
                PrivateExponent = ((!ReferenceEquals(parameters.D, null)) ? new RsaKeyComponent(parameters.D) : null);
            }

            /// <summary>
            /// With includePrivateParameters true, every private component must be present, because
            /// GetBytes is called on each one without a null check.
            /// </summary>
            public override RSAParameters ExportParameters(bool includePrivateParameters)
            {
                RSAParameters rsaparameters = default(RSAParameters);
                rsaparameters.Modulus = Modulus.GetBytes();
                rsaparameters.Exponent = PublicExponent.GetBytes();
                if (includePrivateParameters)
                {
                    rsaparameters.P = PrimeP.GetBytes();
                    rsaparameters.Q = PrimeQ.GetBytes();
                    rsaparameters.DP = ExponentP.GetBytes();
                    rsaparameters.DQ = ExponentQ.GetBytes();
                    rsaparameters.InverseQ = InverseQ.GetBytes();
                    rsaparameters.D = PrivateExponent.GetBytes();
                }
                return rsaparameters;
            }

            /// <summary>
            /// Raises data to PublicExponent mod Modulus. The input must be exactly KeyBytes long
            /// and, read as a number, below Modulus. The result is left-padded to KeyBytes, so a
            /// 256-byte key whose result has 255 significant bytes returns 256 bytes with a leading
            /// 0.
            /// </summary>
            public byte[] EncryptWithPublicKey(byte[] data)
            {
                if (data.Length != KeyBytes)
                {
                    throw new ArgumentException(AppHelper.bmr(5664));
                }
                if (ReferenceEquals(Modulus, null))
                {
                    throw new ArgumentException(AppHelper.bmr(5668));
                }
                RsaKeyComponent value = new RsaKeyComponent(data);
                if (value >= Modulus)
                {
                    throw new ArgumentException(AppHelper.bmr(5672));
                }
                value = value.ModPow(PublicExponent, Modulus);
                byte[] array = value.GetBytes();
                return PadToLength(array, KeyBytes);
            }

            /// <summary>
            /// Mirrors EncryptWithPublicKey but uses PrivateExponent, which must have been loaded
            /// from XML or from parameters with D set.
            /// </summary>
            public byte[] DecryptWithPrivateKey(byte[] data)
            {
                if (data.Length != KeyBytes)
                {
                    throw new ArgumentException(AppHelper.bmr(5664));
                }
                if (ReferenceEquals(PrivateExponent, null))
                {
                    throw new ArgumentException(AppHelper.bmr(5676));
                }
                RsaKeyComponent value = new RsaKeyComponent(data);
                if (value >= Modulus)
                {
                    throw new ArgumentException(AppHelper.bmr(5672));
                }
                value = value.ModPow(PrivateExponent, Modulus);
                byte[] array = value.GetBytes();
                return PadToLength(array, KeyBytes);
            }

            /// <summary>
            /// A wrong length returns false rather than letting EncryptWithPublicKey throw. A
            /// signature whose value is not below Modulus still throws ArgumentException.
            /// </summary>
            public bool VerifyPkcs1Signature(byte[] hash, byte[] signature)
            {
                int num = signature.Length;
                if (num != KeyBytes)
                {
                    return false;
                }
                byte[] array = EncryptWithPublicKey(signature);
                // The block must start with 0 then 1, followed by a run of 255 bytes. Any other
                // byte before a 0 separator ends the scan with false.
                if (array[0] != 0 || array[1] != 1)
                {
                    return false;
                }
                int num2 = array.Length;
                for (int i = 2; i < num2 - 1; i++)
                {
                    byte b = array[i];
                    if (b != 0)
                    {
                        if (b != 255)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Steps past the separator. Exactly 34 bytes must follow it, the 18-byte
                        // prefix plus the 16-byte hash. For a 256-byte key this puts the separator
                        // at index 221, after 219 bytes of 255 padding.
                        i++;
                        int num3 = num2 - i;
                        if (num3 != 34)
                        {
                            return false;
                        }
                        // Byte 13 after the separator must be 5. It is then overwritten with 0, so
                        // the 18-byte prefix comparison sees 0 in that position.
                        if (array[i + 13] != 5)
                        {
                            return false;
                        }
                        array[i + 13] = 0;
                        return MatchBytes(array, i, RsaPublicKey.Md5DigestInfoPrefix, 0, 18) && MatchBytes(array, i + 18, hash, 0, 16);
                    }
                }
                return false;
            }

            /// <summary>
            /// Passes AppHelper.bmo's result on data as the hash, of which 16 bytes are compared.
            /// </summary>
            public bool VerifyHash(byte[] data, byte[] signature)
            {
                return VerifyPkcs1Signature(AppHelper.bmo(data), signature);
            }

            public override byte[] EncryptValue(byte[] rgb)
            {
                return EncryptWithPublicKey(rgb);
            }

            public override byte[] DecryptValue(byte[] rgb)
            {
                return DecryptWithPrivateKey(rgb);
            }

            public override string KeyExchangeAlgorithm
            {
                get
                {
                    return AppHelper.bmr(5680);
                }
            }

            public override string SignatureAlgorithm
            {
                get
                {
                    return AppHelper.bmr(5684);
                }
            }

            /// <summary>
            /// The bit size is derived from KeyBytes, and the setter throws, so the size is fixed
            /// by the constructor.
            /// </summary>
            public override int KeySize
            {
                get
                {
                    return KeyBytes * 8;
                }
                set
                {
                    throw new ArgumentException();
                }
            }

            /// <summary>
            /// Drops every component reference, which leaves the key without a modulus or
            /// exponents.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                RsaKeyComponent cleared = null;
                PrivateExponent = null;
                Modulus = (PublicExponent = (PrimeP = (PrimeQ = (ExponentP = (ExponentQ = (InverseQ = cleared))))));
            }

            /// <summary>
            /// Does no bounds check of its own. The 34-byte check protects the block side, but hash
            /// must hold at least 16 bytes or indexing throws.
            /// </summary>
            private bool MatchBytes(byte[] source, int sourceOffset, byte[] target, int targetOffset, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    if (source[i + sourceOffset] != target[i + targetOffset])
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Left-pads with zeros. For example, 3 bytes padded to length 5 give two zeros, then
            /// the 3 bytes. Input that is already long enough comes back as the same array, neither
            /// copied nor truncated.
            /// </summary>
            internal byte[] PadToLength(byte[] data, int length)
            {
                int num = data.Length;
                if (num >= length)
                {
                    return data;
                }
                byte[] array = new byte[length];
                int num2 = length - num;
                for (int i = 0; i < num2; i++)
                {
                    array[i] = 0;
                }
                Array.Copy(data, 0, array, num2, num);
                return array;
            }

            /// <summary>
            /// Returns false without reading when the name differs, ignoring case. On a match it
            /// consumes the element text and decodes it as Base64, which throws FormatException on
            /// bad input.
            /// </summary>
            private bool ReadXmlBigInteger(XmlReader reader, string elementName, string expectedName, ref RsaKeyComponent value)
            {
                if (string.Compare(elementName, expectedName, true) != 0)
                {
                    return false;
                }
                string s = reader.ReadString();
                byte[] array = Convert.FromBase64String(s);
                RsaKeyComponent component = new RsaKeyComponent(array);
                value = component;
                return true;
            }

            private const int PrivateBlockType = 1;

            private const int PublicBlockType = 2;

            internal static readonly byte[] Md5DigestInfoPrefix;

            /// <summary>
            /// Byte length of the modulus and of every block passed to or returned from the raw
            /// operations.
            /// </summary>
            internal int KeyBytes;

            internal RsaKeyComponent Modulus;

            internal RsaKeyComponent PublicExponent;

            internal RsaKeyComponent PrimeP;

            internal RsaKeyComponent PrimeQ;

            internal RsaKeyComponent ExponentP;

            internal RsaKeyComponent ExponentQ;

            internal RsaKeyComponent InverseQ;

            internal RsaKeyComponent PrivateExponent;
        }

        internal partial class RsaKeyComponent
        {
            public RsaKeyComponent(RsaKeyComponent.RandomGenerator random, uint length)
            {
                words = new uint[length];
                wordCount = length;
            }

            public RsaKeyComponent(RsaKeyComponent other)
            {
                words = (uint[])other.words.Clone();
                wordCount = other.wordCount;
            }

            /// <summary>
            /// Copies the words in use into a new array of length words. length must be at least
            /// other.wordCount or the loop goes out of range, and the extra words stay zero.
            /// </summary>
            public RsaKeyComponent(RsaKeyComponent other, uint length)
            {
                words = new uint[length];
                for (uint num = 0U; num < other.wordCount; num += 1U)
                {
                    words[(int)num] = other.words[(int)num];
                }
                wordCount = other.wordCount;
            }

            private uint[] words;

            /// <summary>
            /// Number of entries of words in use, starting at 1.
            /// </summary>
            private uint wordCount = 1U;
        }
    }
}
