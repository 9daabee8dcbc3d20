/*
 * Collects machine-identifying strings through WMI queries and the native adapter-info call,
 * caching most of them in static fields so each query runs at most once per process. LicenseData
 * turns a license record into alternating key and value text built from the MessagePlaceholders
 * keys, encrypts it with the symmetric algorithm from AppHelper.bmn in CBC mode and Base64-encodes
 * it; DecryptPayload reverses those steps and assigns fields by matching keys. GetMacIdentity also
 * fills OptionTable, which IsKnownHash later consults, so it must run before those lookups.
 * LicenseKeyLoader holds loader settings and checks a length-prefixed content-and-signature blob
 * against an RSA verifier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using a;
using String = System.String;
using Path = System.IO.Path;
using calenWidth = System.Int32;
using blockWidth = System.Double;
using blockHeight = System.Double;
namespace Licensing
{
    internal partial class EncryptedLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// Returns one property of the first matching object from a second WMI query, and caches it
        /// in LicenseType with HasLicenseType marking that the lookup already ran. The first query
        /// collects an id from each object whose two tested properties are non-null and whose
        /// second property equals neither excluded value. The second query is then searched once
        /// per collected id, in collection order, so the first query's ordering decides which match
        /// wins.
        /// </summary>
        private static string GetPrimaryAdapterId()
        {
            try
            {
                // Once the flag is set, every later call returns the cached text, including an
                // empty one, without querying again.
                if (HasLicenseType)
                    return LicenseType;

                //只能取一次
                HasLicenseType = true;
                // The flag is set and the cache cleared before any query, so a query that throws
                // still leaves an empty cached result instead of retrying on the next call.
                LicenseType = "";

                ArrayList al = new ArrayList();
                ManagementObjectSearcher s1 = new ManagementObjectSearcher(AppHelper.bmr(5104));
                foreach (ManagementObject mo in s1.Get())
                {
                    if (mo[AppHelper.bmr(5108)] != null && mo[AppHelper.bmr(5112)] != null && mo[AppHelper.bmr(5112)].ToString() != AppHelper.bmr(5116) && mo[AppHelper.bmr(5112)].ToString() != AppHelper.bmr(5120))
                        al.Add(mo[AppHelper.bmr(5108)].ToString());
                }

                ManagementObjectSearcher s2 = new ManagementObjectSearcher(AppHelper.bmr(5124));
                ManagementObjectCollection coll = s2.Get();

                foreach (string s in al)
                {
                    foreach (ManagementObject mo in coll)
                    {
                        if (mo[AppHelper.bmr(5128)] != null)
                        {
                            string ser = mo[AppHelper.bmr(5128)].ToString();
                            if (ser == s && mo[AppHelper.bmr(5056)] != null)
                            {
                                object it = mo[AppHelper.bmr(5056)];
                                // An empty value, or one whose first character has code 31, ends
                                // only the inner loop, and the search goes on with the next
                                // collected id.
                                if (it == null || it.ToString() == string.Empty || it.ToString()[0] == Convert.ToChar(31))
                                {
                                    break;
                                }

                                // The value is trimmed before caching, so surrounding whitespace
                                // never reaches callers.
                                LicenseType = it.ToString().Trim();
                                return LicenseType;
                            }
                        }
                    }
                }
            }
            catch
            {
                //not need to handle it
                LicenseType = "";
            }

            // Reached when no id matched or an exception occurred; LicenseType is already empty,
            // so later calls also return empty.
            return "";
        }
        /// <summary>
        /// Answers only from OptionTable as it currently stands; in this file entries are added
        /// only by GetMacIdentity, so its result depends on that method having run.
        /// </summary>
        internal static bool IsKnownHash(string s)
        {
            if (OptionTable.Contains(s))
                return true;
            return false;
        }
        /// <summary>
        /// Builds two results from the same pair of WMI queries and caches the text in OptionName
        /// with HasOptionName. The first pass records each qualifying object's value under its id
        /// in vm2. When a third property equals one value, or upper-cased contains either of two
        /// others, the id is also put in permanentMac. The second pass adds a two-byte code for
        /// every matched value to OptionTable, and picks as OptionName the first matched value
        /// whose id is not in permanentMac.
        /// </summary>
        private static string GetMacIdentity()
        {
            if (HasOptionName)
                return OptionName;

            HasOptionName = true;
            OptionName = "";

            bool found = false;

            try
            {
                ArrayList al = new ArrayList();
                Dictionary<string, string> vm2 = new Dictionary<string, string>();
                ManagementObjectSearcher s1 = new ManagementObjectSearcher(AppHelper.bmr(5104));
                Hashtable permanentMac = new Hashtable();
                foreach (ManagementObject mo in s1.Get())
                {
                    if (mo[AppHelper.bmr(5108)] != null && mo[AppHelper.bmr(5112)] != null && mo[AppHelper.bmr(5112)].ToString() != AppHelper.bmr(5116) && mo[AppHelper.bmr(5112)].ToString() != AppHelper.bmr(5120))
                    {
                        bool fixTime = true;
                        // fixTime starts true and is cleared by any of the three property tests;
                        // only ids with a cleared flag and a non-empty value land in permanentMac.
                        if (mo[AppHelper.bmr(5132)] != null && mo[AppHelper.bmr(5132)].ToString() == AppHelper.bmr(5136))
                            fixTime = false;
                        else if (mo[AppHelper.bmr(5132)] != null)
                        {
                            string temp = mo[AppHelper.bmr(5132)].ToString().ToUpper();
                            if (temp.IndexOf(AppHelper.bmr(5140)) >= 0 || temp.IndexOf(AppHelper.bmr(5144)) >= 0)
                                fixTime = false;
                        }
                        al.Add(mo[AppHelper.bmr(5108)].ToString());
                        // Ids with an empty or missing value are still collected in al, but they
                        // have no vm2 entry, so the second pass skips them.
                        if (mo[AppHelper.bmr(5056)] != null && mo[AppHelper.bmr(5056)].ToString().Trim().Length > 0)
                        {
                            vm2[mo[AppHelper.bmr(5108)].ToString()] = mo[AppHelper.bmr(5056)].ToString().Trim();
                            if (!fixTime)
                                permanentMac.Add(mo[AppHelper.bmr(5108)].ToString(), mo[AppHelper.bmr(5108)].ToString());
                        }
                    }
                }

                s1 = new ManagementObjectSearcher(AppHelper.bmr(5124));
                ManagementObjectCollection coll = s1.Get();

                foreach (string s in al)
                {
                    foreach (ManagementObject mo in coll)
                    {
                        if (mo[AppHelper.bmr(5128)] != null)
                        {
                            string ser = mo[AppHelper.bmr(5128)].ToString();
                            if (ser == s && vm2.ContainsKey(ser))
                            {
                                //转换为特定的值
                                byte[] bss = AppHelper.bmo(System.Text.Encoding.Unicode.GetBytes(vm2[ser]));
                                // The code is built from bytes 3 and 11 of the transformed UTF-16
                                // text, each formatted with the same format string and
                                // concatenated. A transformed result shorter than 12 bytes throws
                                // here and stops the scan.
                                String first = bss[3].ToString(AppHelper.bmr(1980));
                                first += bss[11].ToString(AppHelper.bmr(1980));

                                OptionTable.Add(first, first);
                                // Only the first qualifying match sets OptionName; later matches
                                // still add their codes to OptionTable.
                                if (!found && !permanentMac.ContainsKey(ser))
                                {
                                    found = true;
                                    OptionName = vm2[ser];
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                //not need to handle it
            }

            // found can already be true when a later step throws, so a value chosen before the
            // exception is still returned.
            if (found)
                return OptionName;
            return "";
        }
        /// <summary>
        /// Returns the cached LicenseExpiry text, filled on the first call from the instances of
        /// one WMI class. The first instance is taken whose tested property is non-null, does not
        /// contain the excluded substring, and whose status property matches neither excluded
        /// value. Only the part after the last backslash is kept.
        /// </summary>
        private static string GetDeviceKey()
        {
            if (!HasLicenseExpiry)
            {
                HasLicenseExpiry = true;

                try
                {
                    String strID = String.Empty;
                    ManagementClass mc = new ManagementClass(AppHelper.bmr(5148));
                    ManagementObjectCollection moc = mc.GetInstances();
                    foreach (ManagementObject mo in moc)
                    {
                        // Each instance has its own try, so one instance whose properties fail to
                        // read does not stop the search through the rest.
                        try
                        {
                            if (strID == String.Empty)
                            {
                                if (mo.Properties[AppHelper.bmr(5152)] != null && mo.Properties[AppHelper.bmr(5152)].Value != null)
                                {
                                    strID = mo.Properties[AppHelper.bmr(5152)].Value.ToString();
                                    // A value containing the excluded substring is cleared here,
                                    // so the loop moves on to the next instance instead of
                                    // breaking.
                                    if (strID.Length > 0 && strID.IndexOf(AppHelper.bmr(5156)) >= 0)
                                        strID = "";

                                    if (mo.Properties[AppHelper.bmr(5112)] != null && mo.Properties[AppHelper.bmr(5112)].Value != null)
                                    {
                                        if (mo.Properties[AppHelper.bmr(5112)].Value.ToString() == AppHelper.bmr(5116))
                                            strID = "";
                                        if (mo.Properties[AppHelper.bmr(5112)].Value.ToString() == AppHelper.bmr(5120))
                                            strID = "";
                                    }

                                    // Only a non-empty value ends the loop; a cleared value keeps
                                    // the search going.
                                    if (strID.Length == 0)
                                        strID = String.Empty;
                                    else
                                        break;
                                }
                            }
                        }
                        catch
                        {
                            //not need to handle it
                        }
                    }

                    if (strID == String.Empty)
                        strID = "";

                    LicenseExpiry = strID;
                    if (LicenseExpiry.Length > 0)
                    {
                        // Keeps the last backslash-separated segment: "A\B\C" becomes "C", and
                        // text with no backslash is kept whole.
                        string[] ss = LicenseExpiry.Split('\\');
                        LicenseExpiry = ss[ss.Length - 1];
                    }
                }
                catch
                {
                    //not need to handle it
                    LicenseExpiry = "";
                }
            }
            return LicenseExpiry;
        }
        //得到网卡的MAC地址
        internal static string GetMacAddressString()
        {
            //返回网卡的MAC地址或物理地址
            string mac = String.Empty;

            // Unlike the WMI lookups above, this result is not cached; each call repeats the
            // native query.
            try
            {
                //可以获取多个网卡的
                long structSize = Marshal.SizeOf(typeof(PhysicalAddressBlock));

                // The first buffer holds exactly one PhysicalAddressBlock; GetAdaptersInfo updates
                // structSize through the ref argument when it needs more.
                IntPtr pArray = Marshal.AllocHGlobal(new IntPtr(structSize));

                // The Win32 result 111 means the buffer was too small and structSize now holds the
                // size needed, so the code reallocates once and calls again.
                int ret = EncryptedLicenseProvider.GetAdaptersInfo(pArray, ref structSize);

                //大于默认大小，那么说明有很多网卡，那么用刚好的大小
                if (ret == 111)
                {
                    //重新分配
                    pArray = Marshal.ReAllocHGlobal(pArray, new IntPtr(structSize));
                    ret = EncryptedLicenseProvider.GetAdaptersInfo(pArray, ref structSize);
                }

                //成功才处理
                if (ret == 0)
                {
                    // Only the first block at the start of the buffer is read, so with several
                    // adapters the result comes from that first entry alone.
                    IntPtr pEndArray = pArray;
                    //把指针放到结构里面,把已经得到的网卡信息放到结构里面
                    PhysicalAddressBlock gt = (PhysicalAddressBlock)Marshal.PtrToStructure(pEndArray, typeof(PhysicalAddressBlock));

                    //取有效的地址
                    for (int i = 0; i < gt.LHKIJCNPOAEENJICDLCJNELHCBHBJFGHBAKO; i++)
                    {
                        // Each byte is formatted with the same format string used in
                        // GetMacIdentity and appended; the byte count comes from the block's own
                        // length field.
                        mac += gt.JPPLCGIAKGMHHGBEHBOILLPLEKFFCHMOJDFN[i].ToString(AppHelper.bmr(1980));
                    }

                    //释放
                    Marshal.FreeHGlobal(pArray);
                }
                else
                    Marshal.FreeHGlobal(pArray);
            }
            catch
            {
                //not need to handle it
            }

            if (mac == String.Empty)
                mac = "";

            return mac;
        }
        /// <summary>
        /// Key strings, each resolved once when the class is first used. LicenseTypeKey through
        /// CustomerNoteKey name the fields that LicenseData writes and reads, so changing any of
        /// them makes previously encoded payloads lose those fields on decoding.
        /// </summary>
        internal class MessagePlaceholders
        {
            internal static string ProductNameKey = AppHelper.bmr(5160);
            internal static string ProductVersionKey = AppHelper.bmr(5164);
            internal static string CompanyKey = AppHelper.bmr(5168);
            internal static string ManufacturerKey = AppHelper.bmr(5172);
            internal static string ModelKey = AppHelper.bmr(5176);
            internal static string SerialNumberKey = AppHelper.bmr(5180);
            internal static string EditionKey = AppHelper.bmr(5184);
            internal static string BiosKey = AppHelper.bmr(5188);
            internal static string BoardKey = AppHelper.bmr(5192);
            internal static string DiskKey = AppHelper.bmr(5196);
            internal static string AdapterKey = AppHelper.bmr(5200);
            internal static string MacKey = AppHelper.bmr(5204);
            internal static string MemoryKey = AppHelper.bmr(5208);
            internal static string ProductIdKey = AppHelper.bmr(5212);
            internal static string TrialKey = AppHelper.bmr(5216);
            internal static string UsageKey = AppHelper.bmr(5220);
            internal static string RegistrationKey = AppHelper.bmr(5224);
            internal static string DomainKey = AppHelper.bmr(5228);
            internal static string HostKey = AppHelper.bmr(5232);
            internal static string UserKey = AppHelper.bmr(5236);
            internal static string LocaleKey = AppHelper.bmr(5240);
            internal static string TimeZoneKey = AppHelper.bmr(5244);
            internal static string OsKey = AppHelper.bmr(5248);
            internal static string ArchitectureKey = AppHelper.bmr(5252);
            internal static string LanguageKey = AppHelper.bmr(5256);
            internal static string RegionKey = AppHelper.bmr(5260);
            internal static string LicenseTypeKey = AppHelper.bmr(1660);
            internal static string LicenseLevelKey = AppHelper.bmr(5264);
            internal static string VersionKey = AppHelper.bmr(600);
            internal static string FlagsKey = AppHelper.bmr(5268);
            internal static string SerialKey = AppHelper.bmr(1964);
            internal static string IssueDateKey = AppHelper.bmr(1968);
            internal static string ExpiryDateKey = AppHelper.bmr(5272);
            internal static string CustomerNameKey = AppHelper.bmr(5276);
            internal static string LastCheckKey = AppHelper.bmr(2112);
            internal static string ActiveKey = AppHelper.bmr(1976);
            internal static string CustomerEmailKey = AppHelper.bmr(1668);
            internal static string CustomerNoteKey = AppHelper.bmr(36);
            internal static string ChecksumKey = AppHelper.bmr(5280);
            internal static string SignatureKey = AppHelper.bmr(1780);
            internal static string NowKey = AppHelper.bmr(5688);
            internal static string MaximumKey = AppHelper.bmr(5692);
        }
        /// <summary>
        /// The record carried inside an encrypted license payload. The date fields start at today's
        /// date with the time removed, taken when the object is constructed, and LastCheckDate
        /// starts far in the past. Any field missing from a decoded payload keeps these defaults.
        /// </summary>
        internal class LicenseData
        {
            internal int LicenseType;
            internal int LicenseLevel;
            internal DateTime IssueDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            internal DateTime ExpiryDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            internal DateTime LastCheckDate = new DateTime(1700, 1, 1);
            internal int Version = 1;
            internal ulong Serial;
            internal int Flags;
            internal String CustomerName = "";
            internal bool IsActive = true;
            internal String CustomerEmail = "";
            internal String CustomerNote = "";
            private string payloadText = "";

            /// <summary>
            /// Decodes Base64, decrypts with the given key and IV in CBC mode, reads the clear
            /// bytes as UTF-16, then splits on '|' into key/value pairs. Base64 and decryption
            /// errors occur before the try and reach the caller as exceptions; only failures while
            /// parsing values return false.
            /// </summary>
            internal bool DecryptPayload(String encoded, byte[] key, byte[] iv)
            {
                //base64到加密串
                Byte[] bytes = Convert.FromBase64String(encoded);

                SymmetricAlgorithm algorithm = AppHelper.bmn();
                algorithm.Mode = CipherMode.CBC;
                ICryptoTransform transform = algorithm.CreateDecryptor(key, iv);

                // Open a MemoryStream to accept the decrypted bytes.  
                MemoryStream memory = new MemoryStream();

                // Create a CryptoStream through which we are going to be processing our data.  
                // CryptoStreamMode.Write means that we are going to be writing data to the stream and the output will be written in the MemoryStream we have provided.  
                CryptoStream cryptoStream = new CryptoStream(memory, transform, CryptoStreamMode.Write);

                // Start the decryption process.  
                cryptoStream.Write(bytes, 0, bytes.Length);

                // Finish decrypting.  
                cryptoStream.FlushFinalBlock();

                // The whole clear text is taken from the memory stream after FlushFinalBlock;
                // reading it earlier would miss the final block.
                Byte[] clearBytes = memory.ToArray();

                memory.Close();
                cryptoStream.Close();

                // The parameter is reused for the clear text; UTF-16 matches the
                // Encoding.Unicode.GetBytes call in EncryptPayload.
                encoded = System.Text.Encoding.Unicode.GetString(clearBytes, 0, clearBytes.Length);

                try
                {
                    String[] s = encoded.Split('|');

                    int i;

                    // Even indexes are keys and odd ones values, and an odd last element is
                    // ignored: "a|1|b|2|c" yields two pairs. Unknown keys are skipped. A value
                    // containing '|' shifts every later pair, so values must not contain that
                    // character.
                    for (i = 0; i < s.Length / 2; i++)
                        if (s[i * 2] == EncryptedLicenseProvider.MessagePlaceholders.LicenseTypeKey)
                            LicenseType = ParseInt(s[i * 2 + 1]);
                        else if (s[i * 2] == EncryptedLicenseProvider.MessagePlaceholders.LicenseLevelKey)
                            LicenseLevel = ParseInt(s[i * 2 + 1]);
                        else if (s[i * 2] == EncryptedLicenseProvider.MessagePlaceholders.VersionKey)
                            Version = ParseInt(s[i * 2 + 1]);
                        else if (s[i * 2] == EncryptedLicenseProvider.MessagePlaceholders.FlagsKey)
                            Flags = ParseInt(s[i * 2 + 1]);
                        else if (s[i * 2] == EncryptedLicenseProvider.MessagePlaceholders.SerialKey)
                            Serial = ParseULong(s[i * 2 + 1]);
                        else if (s[i * 2] == EncryptedLicenseProvider.MessagePlaceholders.IssueDateKey)
                            IssueDate = ParseDate(s[i * 2 + 1]);
                        else if (s[i * 2] == EncryptedLicenseProvider.MessagePlaceholders.ExpiryDateKey)
                            ExpiryDate = ParseDate(s[i * 2 + 1]);
                        else if (s[i * 2] == EncryptedLicenseProvider.MessagePlaceholders.LastCheckKey)
                            LastCheckDate = ParseDate(s[i * 2 + 1]);
                        else if (s[i * 2] == EncryptedLicenseProvider.MessagePlaceholders.ActiveKey)
                            IsActive = ParseBool(s[i * 2 + 1]);
                        else if (s[i * 2] == EncryptedLicenseProvider.MessagePlaceholders.CustomerNameKey)
                            CustomerName = s[i * 2 + 1];
                        else if (s[i * 2] == EncryptedLicenseProvider.MessagePlaceholders.CustomerEmailKey)
                            CustomerEmail = s[i * 2 + 1];
                        else if (s[i * 2] == EncryptedLicenseProvider.MessagePlaceholders.CustomerNoteKey)
                            CustomerNote = s[i * 2 + 1];
                }
                catch
                {
                    // Fields parsed before the failing one stay assigned, so the object can be
                    // half updated when false is returned.
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Only the exact string that AppendValue writes for true counts as true; anything
            /// else, including different case, gives false.
            /// </summary>
            internal bool ParseBool(String s)
            {
                if (s == AppHelper.bmr(1920))
                    return true;
                return false;
            }

            /// <summary>
            /// Convert.ToInt32 throws on non-numeric or out-of-range text, which DecryptPayload
            /// turns into a false result.
            /// </summary>
            internal int ParseInt(String s)
            {
                return System.Convert.ToInt32(s);
            }

            internal ulong ParseULong(String s)
            {
                return System.Convert.ToUInt64(s);
            }

            /// <summary>
            /// Reads fixed positions: characters 0 to 3 are the year, 4 to 5 the month, 6 to 7 the
            /// day, and anything after is ignored. Text shorter than eight characters, or an
            /// impossible month or day, throws. This relies on AppendValue writing a four-character
            /// year and two-character month and day.
            /// </summary>
            internal DateTime ParseDate(String s)
            {
                String year = s.Substring(0, 4);
                String month = s.Substring(4, 2);
                String day = s.Substring(6, 2);
                return new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day));
            }

            /// <summary>
            /// Rebuilds payloadText from scratch in a fixed field order, so repeated calls never
            /// accumulate. It then encrypts the UTF-16 bytes with the given key and IV and replaces
            /// payloadText with the Base64 result, which is also returned. Key and IV must suit the
            /// algorithm from AppHelper.bmn, or CreateEncryptor throws.
            /// </summary>
            internal String EncryptPayload(byte[] key, byte[] iv)
            {
                //特定的顺序合成一个字符串
                payloadText = "";
                // The order here only sets the text layout; DecryptPayload matches by key, so
                // reordering these lines does not affect decoding.
                AppendField(EncryptedLicenseProvider.MessagePlaceholders.LicenseTypeKey); AppendValue(LicenseType);
                AppendField(EncryptedLicenseProvider.MessagePlaceholders.LicenseLevelKey); AppendValue(LicenseLevel);
                AppendField(EncryptedLicenseProvider.MessagePlaceholders.VersionKey); AppendValue(Version);
                AppendField(EncryptedLicenseProvider.MessagePlaceholders.FlagsKey); AppendValue(Flags);
                AppendField(EncryptedLicenseProvider.MessagePlaceholders.SerialKey); AppendValue(Serial);
                AppendField(EncryptedLicenseProvider.MessagePlaceholders.IssueDateKey); AppendValue(IssueDate);
                AppendField(EncryptedLicenseProvider.MessagePlaceholders.ExpiryDateKey); AppendValue(ExpiryDate);
                AppendField(EncryptedLicenseProvider.MessagePlaceholders.LastCheckKey); AppendValue(LastCheckDate);
                AppendField(EncryptedLicenseProvider.MessagePlaceholders.ActiveKey); AppendValue(IsActive);
                AppendField(EncryptedLicenseProvider.MessagePlaceholders.CustomerNameKey); AppendValue(CustomerName);
                AppendField(EncryptedLicenseProvider.MessagePlaceholders.CustomerEmailKey); AppendValue(CustomerEmail);
                AppendField(EncryptedLicenseProvider.MessagePlaceholders.CustomerNoteKey); AppendValue(CustomerNote);

                System.Byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(payloadText);

                SymmetricAlgorithm algorithm = AppHelper.bmn();
                algorithm.Mode = CipherMode.CBC;
                ICryptoTransform transform = algorithm.CreateEncryptor(key, iv);

                // Open a MemoryStream to accept the encrypted bytes.  
                MemoryStream memory = new MemoryStream();

                // Create a CryptoStream through which we are going to be processing our data.  
                // CryptoStreamMode.Write means that we are going to be writing data to the stream and the output will be written in the MemoryStream we have provided.  
                CryptoStream cryptoStream = new CryptoStream(memory, transform, CryptoStreamMode.Write);

                // Start the encryption process.  
                cryptoStream.Write(clearBytes, 0, clearBytes.Length);

                // Finish encrypting.  
                cryptoStream.FlushFinalBlock();

                Byte[] bytes = memory.ToArray();

                memory.Close();
                cryptoStream.Close();

                payloadText = System.Convert.ToBase64String(bytes);

                return payloadText;
            }

            /// <summary>
            /// A separator goes before every key except the first, and AppendValue adds one before
            /// every value. Two fields give "K1", sep, "5", sep, "K2", sep, "x", with no separator
            /// at either end.
            /// </summary>
            internal void AppendField(String s)
            {
                if (payloadText.Length > 0)
                    payloadText += AppHelper.bmr(2372);
                payloadText += s;
            }

            /// <summary>
            /// Matches on the exact boxed type, so only int, DateTime, ulong, String and bool are
            /// accepted. A long, or a null string field such as a null CustomerName, falls through
            /// to the exception.
            /// </summary>
            internal void AppendValue(Object value)
            {
                payloadText += AppHelper.bmr(2372);
                if (value is int)
                    payloadText += ((int)value).ToString(); 
                else if (value is DateTime)
                    payloadText += ((DateTime)value).Year.ToString(AppHelper.bmr(5284)) + ((DateTime)value).Month.ToString(AppHelper.bmr(496)) + ((DateTime)value).Day.ToString(AppHelper.bmr(496)); 
                else if (value is ulong)
                    payloadText += ((ulong)value).ToString();
                else if (value is String)
                    payloadText += value.ToString();
                else if (value is bool)
                {
                    if ((bool)value)
                        payloadText += AppHelper.bmr(1920);
                    else
                        payloadText += AppHelper.bmr(716);
                }
                else
                    throw new Exception(AppHelper.bmr(5288));
            }
        }

        internal partial class LicenseKeyLoader
        {
            internal string Message = "";
            internal ArrayList Entries = new ArrayList();
            internal bool IsEnabled = true;
            internal bool IsServerBased = true;
            internal bool IsTrialAllowed = false;
            internal bool AllowOffline = false;
            internal bool CheckOnStartup = false;
            internal string ProductName = "";
            internal string Footer = "";
            internal bool IsOfflineAllowed = false;
            internal bool AllowTrial = false;
            internal bool AutoRenew = true;
            internal bool EnableLogging = false;
            internal bool EnableNetworkCheck = false;
            internal bool AutoStart = true;
            internal bool IsTelemetryEnabled = false;
            internal bool IsUnlimitedUsers = false;
            internal bool IsSupportIncluded = false;
            internal string CustomerName = "";
            internal bool IsTrialConverted = true;
            /// <summary>
            /// Static, so one public key is shared by every loader instance.
            /// </summary>
            internal static RsaPublicKey RsaKey;
            internal bool AllowExport = false;
            internal bool AllowPrint = false;
            internal string Caption = AppHelper.bmr(5292);
            internal bool AllowEdit = false;
            internal int TrialDays = 28;
            internal string LicenseKey2 = EncryptedLicenseProvider.MessagePlaceholders.ProductIdKey;
            internal int DaysRemaining = 5;
            internal int GracePeriodDays;
            internal bool IsLocked = false;
            internal bool IsRestricted = false;
            internal int ProjectCount = 31;
            internal bool AllowCopy = false;
            /// <summary>
            /// Set to one day after the moment the loader is constructed, time of day included.
            /// </summary>
            internal DateTime IssuedOn = DateTime.Now.AddDays(1);
            internal bool AllowSave = false;
            internal int BuildNumber = 20;
            internal bool AllowShare = false;
            internal int RetryDelay = 10;
            internal bool AllowUpdate = false;
            internal int ReleaseNumber = 60;
            internal bool AllowSupport = false;
            internal int MinVersion = 1;
            internal bool AllowImport = false;
            internal bool IsTeamLicense = true,
                          IsAcademic = true,
                          IsNonProfit = true,
                          ShowSplash = true,
                          IsOemBundle = true,
                          IsVolume = true,
                          IsMultiMachine = true,
                          IsPortable = true,
                          IsHardwareBound = true,
                          IsCloudSynced = true,
                          IsPrepaid = true,
                          IsGovernment = true;
            internal bool AllowReset = false;
            internal bool IsEducationDiscount = true;
            internal bool IsMessageEnabled = true;
            internal bool IsForceCheck = true;
            internal string BuyUrl = AppHelper.bmr(5296);
            internal string Company = AppHelper.bmr(5300);
            internal string Region = AppHelper.bmr(5304);
            internal string Distributor = AppHelper.bmr(5308);
            internal string ProductUrl = AppHelper.bmr(5312);
            internal string ForumUrl = AppHelper.bmr(5316);
            internal string ContactPhone = AppHelper.bmr(5320);
            internal string Address = AppHelper.bmr(5324);
            internal string PostalCode = AppHelper.bmr(5328);
            internal string ContactUrl = AppHelper.bmr(5332);
            internal string DownloadUrl = AppHelper.bmr(5336);
            internal bool IsSerialized = true;
            internal int CacheDays = 90;
            internal string ActivationCode = "";
            internal String Checksum = AppHelper.bmr(5340);
            internal Hashtable Blacklist = new Hashtable();

            //校验注册文件
            internal bool VerifySignature(byte[] data)
            {
                // Expects a little-endian Int32 length, that many content bytes, and then the
                // signature taking up the rest. For example, a length of 10 in a 300-byte blob
                // gives a 286-byte signature. The check uses a verifier created from a fixed key
                // string and the size 2048, and any exception during reading or checking gives
                // false.
                try
                {
                    MemoryStream stream = new MemoryStream(data);
                    BinaryReader reader = new BinaryReader(stream);

                    stream.Position = 0;

                    //签名内容和签名
                    byte[] content = reader.ReadBytes(reader.ReadInt32());
                    byte[] signature = reader.ReadBytes((int)(stream.Length - 4 - content.Length));

                    reader.Close();

                    if (EncryptedLicenseProvider.VerifySignature(EncryptedLicenseProvider.CreateVerifier(AppHelper.bmr(4984), 2048), signature, content))
                        return true;
                    return false;
                }
                catch
                {
                    return false;
                }
            }

            //取可变长的数据
            private static byte[] ReadChunk(ref int offset, byte[] data)
            {
                // The first byte is the chunk length, so chunks hold 0 to 255 bytes. For data [3,
                // a, b, c, ...] at offset 0, it returns a, b, c and moves offset to 4; a length
                // running past the array makes Array.Copy throw.
                byte[] chunk = new byte[(int)data[offset]];
                Array.Copy(data, offset + 1, chunk, 0, chunk.Length);

                offset = offset + 1 + chunk.Length;
                return chunk;
            }
        }
        private uint Revision = 1;

        public EncryptedLicenseProvider()
        {
        }

        /// <summary>
        /// This and the five methods below take no input and return a fixed result, so every caller
        /// gets the same answer on every call and machine.
        /// </summary>
        internal static bool IsAlwaysValid()
        {
            return true;
        }

        internal static bool IsNeverValid()
        {
            return false;
        }

        internal static bool IsAlwaysValidAlt()
        {
            return true;
        }

        internal static bool IsNeverValidAlt()
        {
            return false;
        }

        internal static bool IsAlwaysValidSecond()
        {
            return true;
        }

        internal static bool IsNeverValidSecond()
        {
            return false;
        }
    }
}
