/*
 * Builds machine-bound key strings from hardware identifiers, and supplies small helpers for
 * assembly metadata, the executable path and user messages. BuildKey chooses BuildKeyTwo or
 * BuildKeyThree by comparing AppHelper.bmr(5020) with "companyKey". BuildKeyOne, BuildKeyTwo and
 * BuildKeyThree each hold InitLock while they work. When their own cached text (TrialText,
 * UserText or ContextText) is long enough, they hand it to BuildKeyFromCache; otherwise they build
 * six hex segments from hardware reads. GetExecutablePath keeps its result in the shared static
 * CurrentKey, so only the first successful call does the lookup.
 */
using a;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Licensing
{
    internal partial class EncryptedLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// Returns the text of one assembly-level attribute, or "" for an unsupported type or on
        /// any failure. Only the first attribute found is read. If the assembly lacks the
        /// attribute, indexing [0] throws, and the catch turns that into "".
        /// </summary>
        string GetAssemblyAttribute(Assembly assembly, Type attributeType)
        {
            try
            {
                if (attributeType == typeof(AssemblyCompanyAttribute))
                {
                    AssemblyCompanyAttribute company;
                    company = (AssemblyCompanyAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return company.Company.ToString();
                }

                if (attributeType == typeof(AssemblyCopyrightAttribute))
                {
                    AssemblyCopyrightAttribute copyright = (AssemblyCopyrightAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return copyright.Copyright.ToString();
                }

                if (attributeType == typeof(AssemblyDescriptionAttribute))
                {
                    AssemblyDescriptionAttribute description = (AssemblyDescriptionAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return description.Description.ToString();
                }

                if (attributeType == typeof(AssemblyProductAttribute))
                {
                    AssemblyProductAttribute product = (AssemblyProductAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return product.Product.ToString();
                }

                if (attributeType == typeof(AssemblyTitleAttribute))
                {
                    AssemblyTitleAttribute title = (AssemblyTitleAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return title.Title.ToString();
                }

                if (attributeType == typeof(AssemblyTrademarkAttribute))
                {
                    AssemblyTrademarkAttribute trademark = (AssemblyTrademarkAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return trademark.Trademark.ToString();
                }

                if (attributeType == typeof(AssemblyVersionAttribute))
                {
                    Version version = assembly.GetName().Version;
                    return version.ToString().Replace("0", "").Replace(".", "");
                }

                // AssemblyName is accepted as a marker type here and yields the assembly's simple
                // name.
                if (attributeType == typeof(AssemblyName)) return assembly.GetName().Name;
            }
            catch
            {
                return "";
            }

            return "";
        }

        /// <summary>
        /// Shows a message and never throws, because the outer catch swallows everything. It first
        /// looks for a handler type in this assembly and only falls back to a message box when no
        /// handler is found or the handler lookup fails.
        /// </summary>
        internal static void ShowMessage(string message)
        {
            try
            {
                try
                {
                    // Scans every type in this assembly for a custom attribute whose full type
                    // name matches the given string. On the first match, it invokes the named
                    // static method on that type with the message and stops. Any reflection
                    // failure drops through to MessageBox.
                    Type[] types = typeof(EncryptedLicenseProvider).Assembly.GetTypes();
                    for (int index = 0; index < types.Length; index++)
                    {
                        object[] attributes = types[index].GetCustomAttributes(false);
                        foreach (object attribute in attributes)
                            if (attribute.GetType().FullName == "AHFMFKIHEOLAAGGAMEBEMIGOFACDKLHOAGPP.AHAECFMDKPDHBEMELAIENJGMLJLPJCOAOFBK")
                            {
                                types[index].InvokeMember("DKGDOAKOLELHNPINBPEJLGOKFFJMHPJBBOCE", BindingFlags.InvokeMethod, null, null, new object[] { message });
                                return;
                            }
                    }
                }
                catch
                {
                }

                try
                {
                    // Reached only when no matching type was found or the scan threw.
                    MessageBox.Show(message);
                }
                catch
                {
                    // Reached only if MessageBox.Show itself throws. The message is embedded as
                    // text inside the logged string.
                    LogFallbackMessage("System.Windows.Forms.MessageBox.Show(" + message + ", \"Copyright © Ralmenex\", 0, 64);");
                }
            }
            catch
            {
            }
        }

        internal static void LogFallbackMessage(string message)
        {
        }

        /// <summary>
        /// Resolves the running program's path once and caches it in CurrentKey, so later calls
        /// return the cached value without another lookup. Any exception returns "" without
        /// caching, so the next call tries again.
        /// </summary>
        static string GetExecutablePath()
        {
            try
            {
                if (CurrentKey == null)
                {
                    Assembly entryAssembly = Assembly.GetEntryAssembly();
                    // The entry assembly can be null when managed code is hosted from unmanaged
                    // code. In that case the path is read through the Win32 GetModuleFileName,
                    // where IntPtr.Zero means the process executable and 260 is the classic
                    // MAX_PATH buffer size.
                    if (entryAssembly == null)
                    {
                        try
                        {
                            StringBuilder buffer;
                            buffer = new StringBuilder(260);
                            GetModuleFileName(IntPtr.Zero, buffer, buffer.Capacity);
                            CurrentKey = Path.GetFullPath(buffer.ToString());
                        }
                        catch
                        {
                            string codeBase;
                            codeBase = entryAssembly.EscapedCodeBase;
                            Uri uri = new Uri(codeBase);
                            if (uri.Scheme == "file") CurrentKey = ToLocalPath(codeBase); else CurrentKey = uri.ToString();
                        }

                        return CurrentKey;
                    }

                    // A file-scheme code base becomes a local path. Any other scheme, such as a
                    // URL, is kept as URI text.
                    string entryCodeBase = entryAssembly.EscapedCodeBase;
                    Uri entryUri = new Uri(entryCodeBase);
                    if (entryUri.Scheme == "file") CurrentKey = ToLocalPath(entryCodeBase); else CurrentKey = entryUri.ToString();
                }

                return CurrentKey;
            }
            catch
            {
                return "";
            }
        }

        internal static string ToLocalPath(string url)
        {
            Uri uri = new Uri(url);
            return uri.LocalPath + uri.Fragment;
        }

        /// <summary>
        /// Builds a six-segment key such as "A3C-1F0B-..." from up to six hardware sources, in a
        /// fixed order: system, processor, disk, BIOS, device, board. An enabled source contributes
        /// the hex of bytes 3 and 11 of AppHelper.bmo applied to the UTF-16 bytes of that source's
        /// identifier. A disabled source contributes two bytes from AppHelper.bmo applied to the
        /// key built so far, so its segment depends on every earlier segment and reordering the
        /// steps changes the output. Index 15 is read, so bmo's result must hold at least 16 bytes.
        /// </summary>
        internal static string BuildKeyOne(bool useProcessor, bool useDisk, bool useBios, bool useDevice, bool useSystem, bool useBoard, bool useCached)
        {
            string key;
            byte[] systemBytes;
            byte[] processorBytes, processorFill, diskBytes, diskFill, biosBytes, biosFill, deviceBytes, deviceFill, boardBytes, boardFill;
            bool lockTaken = false;
            object lockObject = default;
            try
            {
                // The overload with ref lockTaken releases InitLock in the finally only if it was
                // actually acquired. The read of TrialText therefore happens under the same lock
                // as the hardware reads.
                Monitor.Enter(lockObject = InitLock, ref lockTaken);
                // Twenty-nine characters is the minimum the cache layout needs: the last field is
                // read at offset 25 with length 4, and 25 + 4 = 29.
                if (useCached && TrialText != null && TrialText.Length >= 29) return BuildKeyFromCache(TrialText, useProcessor, useDisk, useBios, useDevice, useSystem, useBoard);
                key = "";
                if (useSystem)
                {
                    systemBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetComputerSystemId()));
                    // ToString("X") does not zero-pad, so a byte becomes one or two hex digits.
                    // For example, 0x0A gives "A" and 0x3C gives "3C", so this segment is "A3C".
                    // Segment width can vary from 2 to 4 characters.
                    key = systemBytes[3].ToString("X");
                    key = key + systemBytes[11].ToString("X") + "-";
                }
                else key = "1234-";

                if (useProcessor)
                {
                    processorBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetProcessorId()));
                    key += processorBytes[3].ToString("X");
                    key = key + processorBytes[11].ToString("X") + "-";
                }
                else
                {
                    processorFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += processorFill[6].ToString("X");
                    key = key + processorFill[7].ToString("X") + "-";
                }

                if (useDisk)
                {
                    diskBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetDiskSerial()));
                    key += diskBytes[3].ToString("X");
                    key = key + diskBytes[11].ToString("X") + "-";
                }
                else
                {
                    diskFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += diskFill[15].ToString("X");
                    key = key + diskFill[7].ToString("X") + "-";
                }

                if (useBios)
                {
                    biosBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetBiosInfo()));
                    key += biosBytes[3].ToString("X");
                    key = key + biosBytes[11].ToString("X") + "-";
                }
                else
                {
                    biosFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += biosFill[2].ToString("X");
                    key = key + biosFill[14].ToString("X") + "-";
                }

                if (useDevice)
                {
                    deviceBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetDeviceKey()));
                    key += deviceBytes[3].ToString("X");
                    key = key + deviceBytes[11].ToString("X") + "-";
                }
                else
                {
                    deviceFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += deviceFill[1].ToString("X");
                    key = key + deviceFill[9].ToString("X") + "-";
                }

                // The board segment is last and gets no trailing dash, so the key always has
                // exactly five dashes.
                if (useBoard)
                {
                    boardBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetBoardSerial()));
                    key += boardBytes[3].ToString("X");
                    key += boardBytes[11].ToString("X");
                }
                else
                {
                    boardFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += boardFill[6].ToString("X");
                    key += boardFill[8].ToString("X");
                }

                return key;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Returns a fixed string of twenty '5' characters.
        /// </summary>
        internal static string GetKeyPrefix()
        {
            return "55555555555555555555";
        }

        internal static string GetKeyMode()
        {
            string mode = AppHelper.bmr(5020);
            return mode;
        }

        /// <summary>
        /// Always allows the cache. The fourth flag feeds the adapter slot in BuildKeyTwo and the
        /// MAC-identity slot in BuildKeyThree. Any mode other than "companyKey" uses BuildKeyThree.
        /// </summary>
        internal static string BuildKey(bool useProcessor, bool useDisk, bool useBios, bool useNetwork, bool useSystem, bool useBoard)
        {
            if (GetKeyMode() == "companyKey") return BuildKeyTwo(useProcessor, useDisk, useBios, useNetwork, useSystem, useBoard, true);
            return BuildKeyThree(useProcessor, useDisk, useBios, useNetwork, useSystem, useBoard, true);
        }

        /// <summary>
        /// Same layout and filler indexes as BuildKeyOne, but caches in UserText and reads the
        /// primary adapter in the fifth slot. With identical flags, disabled slots therefore
        /// produce the same filler for the same prefix in both methods.
        /// </summary>
        internal static string BuildKeyTwo(bool useProcessor, bool useDisk, bool useBios, bool useAdapter, bool useSystem, bool useBoard, bool useCached)
        {
            string key;
            byte[] systemBytes, processorBytes, processorFill, diskBytes, diskFill, biosBytes, biosFill, adapterBytes, adapterFill, boardBytes, boardFill;
            bool lockTaken = false;
            object lockObject = default;
            try
            {
                Monitor.Enter(lockObject = InitLock, ref lockTaken);
                if (useCached && UserText != null && UserText.Length >= 29) return BuildKeyFromCache(UserText, useProcessor, useDisk, useBios, useAdapter, useSystem, useBoard);
                key = "";
                if (useSystem)
                {
                    systemBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetComputerSystemId()));
                    key = systemBytes[3].ToString("X");
                    key = key + systemBytes[11].ToString("X") + "-";
                }
                else key = "1234-";

                if (useProcessor)
                {
                    processorBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetProcessorId()));
                    key += processorBytes[3].ToString("X");
                    key = key + processorBytes[11].ToString("X") + "-";
                }
                else
                {
                    processorFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += processorFill[6].ToString("X");
                    key = key + processorFill[7].ToString("X") + "-";
                }

                if (useDisk)
                {
                    diskBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetDiskSerial()));
                    key += diskBytes[3].ToString("X");
                    key = key + diskBytes[11].ToString("X") + "-";
                }
                else
                {
                    diskFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += diskFill[15].ToString("X");
                    key = key + diskFill[7].ToString("X") + "-";
                }

                if (useBios)
                {
                    biosBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetBiosInfo()));
                    key += biosBytes[3].ToString("X");
                    key = key + biosBytes[11].ToString("X") + "-";
                }
                else
                {
                    biosFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += biosFill[2].ToString("X");
                    key = key + biosFill[14].ToString("X") + "-";
                }

                if (useAdapter)
                {
                    adapterBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetPrimaryAdapterId()));
                    key += adapterBytes[3].ToString("X");
                    key = key + adapterBytes[11].ToString("X") + "-";
                }
                else
                {
                    adapterFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += adapterFill[1].ToString("X");
                    key = key + adapterFill[9].ToString("X") + "-";
                }

                if (useBoard)
                {
                    boardBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetBoardSerial()));
                    key += boardBytes[3].ToString("X");
                    key += boardBytes[11].ToString("X");
                }
                else
                {
                    boardFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += boardFill[6].ToString("X");
                    key += boardFill[8].ToString("X");
                }

                return key;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Rebuilds a key from a previously built one without touching hardware. The cached text is
        /// read as six four-character fields at offsets 0, 5, 10, 15, 20 and 25, with one separator
        /// character between them. This assumes each cached segment is exactly four characters
        /// wide. A cached value shorter than 29 characters would throw, which is why callers check
        /// the length first.
        /// </summary>
        internal static string BuildKeyFromCache(string cachedKey, bool useProcessor, bool useDisk, bool useBios, bool useDevice, bool useSystem, bool useBoard)
        {
            string key = "";
            // The system field is copied with an added dash. For other enabled fields, the dash is
            // likewise added after the copied four characters.
            if (useSystem) key = cachedKey.Substring(0, 4) + "-"; else key = "1234-";
            if (useProcessor) key = key + cachedKey.Substring(5, 4) + "-";
            else
            {
                byte[] processorFill;
                processorFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                key += processorFill[6].ToString("X");
                key = key + processorFill[7].ToString("X") + "-";
            }

            if (useDisk) key = key + cachedKey.Substring(10, 4) + "-";
            else
            {
                byte[] diskFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                key += diskFill[15].ToString("X");
                key = key + diskFill[7].ToString("X") + "-";
            }

            if (useBios) key = key + cachedKey.Substring(15, 4) + "-";
            else
            {
                byte[] biosFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                key += biosFill[2].ToString("X");
                key = key + biosFill[14].ToString("X") + "-";
            }

            if (useDevice) key = key + cachedKey.Substring(20, 4) + "-";
            else
            {
                byte[] deviceFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                key += deviceFill[1].ToString("X");
                key = key + deviceFill[9].ToString("X") + "-";
            }

            // The last field is copied without a separator, matching the builders' undashed board
            // segment.
            if (useBoard) key += cachedKey.Substring(25, 4);
            else
            {
                byte[] boardFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                key += boardFill[6].ToString("X");
                key += boardFill[8].ToString("X");
            }

            return key;
        }

        /// <summary>
        /// Same layout as BuildKeyOne, but caches in ContextText. The second slot is filled from
        /// GetMacAddressId and the fifth from GetMacIdentity, while the filler indexes stay
        /// unchanged.
        /// </summary>
        internal static string BuildKeyThree(bool useProcessor, bool useMacAddress, bool useBios, bool useMacIdentity, bool useSystem, bool useBoard, bool useCached)
        {
            string key;
            byte[] systemBytes, processorBytes, processorFill, macAddressBytes, macAddressFill, biosBytes, biosFill, macIdentityBytes, macIdentityFill, boardBytes, boardFill;
            bool lockTaken = false;
            object lockObject = default;
            try
            {
                Monitor.Enter(lockObject = InitLock, ref lockTaken);
                // The cached ContextText is reused under InitLock whenever it has at least 29
                // characters. The flags then only decide which cached fields are copied and which
                // are replaced by filler.
                if (useCached && ContextText != null && ContextText.Length >= 29) return BuildKeyFromCache(ContextText, useProcessor, useMacAddress, useBios, useMacIdentity, useSystem, useBoard);
                key = "";
                if (useSystem)
                {
                    systemBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetComputerSystemId()));
                    key = systemBytes[3].ToString("X");
                    key = key + systemBytes[11].ToString("X") + "-";
                }
                else key = "1234-";

                if (useProcessor)
                {
                    processorBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetProcessorId()));
                    key += processorBytes[3].ToString("X");
                    key = key + processorBytes[11].ToString("X") + "-";
                }
                else
                {
                    processorFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += processorFill[6].ToString("X");
                    key = key + processorFill[7].ToString("X") + "-";
                }

                if (useMacAddress)
                {
                    macAddressBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetMacAddressId()));
                    key += macAddressBytes[3].ToString("X");
                    key = key + macAddressBytes[11].ToString("X") + "-";
                }
                else
                {
                    macAddressFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += macAddressFill[15].ToString("X");
                    key = key + macAddressFill[7].ToString("X") + "-";
                }

                if (useBios)
                {
                    biosBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetBiosInfo()));
                    key += biosBytes[3].ToString("X");
                    key = key + biosBytes[11].ToString("X") + "-";
                }
                else
                {
                    biosFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += biosFill[2].ToString("X");
                    key = key + biosFill[14].ToString("X") + "-";
                }

                if (useMacIdentity)
                {
                    macIdentityBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetMacIdentity()));
                    key += macIdentityBytes[3].ToString("X");
                    key = key + macIdentityBytes[11].ToString("X") + "-";
                }
                else
                {
                    macIdentityFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += macIdentityFill[1].ToString("X");
                    key = key + macIdentityFill[9].ToString("X") + "-";
                }

                // Like the other builders, the board segment closes the key without a dash.
                if (useBoard)
                {
                    boardBytes = AppHelper.bmo(Encoding.Unicode.GetBytes(GetBoardSerial()));
                    key += boardBytes[3].ToString("X");
                    key += boardBytes[11].ToString("X");
                }
                else
                {
                    boardFill = AppHelper.bmo(Encoding.Unicode.GetBytes(key));
                    key += boardFill[6].ToString("X");
                    key += boardFill[8].ToString("X");
                }

                return key;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }
        }
    }
}
