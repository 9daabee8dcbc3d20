/*
 * Builds a short, grouped hex machine code from hardware identifiers and offers small file, RSA
 * and WMI helpers for license handling. ComputeMachineKey picks a source string (MessageText when
 * it is long enough, otherwise BIOS data, then a MAC string, then a processor id). It appends a
 * suffix and an optional KeyName prefix, encrypts the result with EncryptUnicodeToBase64, and
 * hex-encodes sixteen bytes of it into separated groups. BuildLicenseCode runs the same formatting
 * on a fixed text. Each hardware lookup caches its result in static fields behind a "loaded" flag,
 * so WMI and network queries run at most once per process.
 */
namespace Licensing {
	using System;
	using System.ComponentModel;
	using System.IO;
	using System.Net.NetworkInformation;
	using System.Runtime.CompilerServices;
	using System.Security.Cryptography;
	using System.Text;
	using System.Collections.Generic;
	using System.Management;
	using a;

	internal partial class EncryptedLicenseProvider : LicenseProvider {
		/// <summary>
		/// Fixed key and IV shared by every call of EncryptUnicodeToBase64, so the same input text
		/// always yields the same ciphertext and hence the same machine code.
		/// </summary>
		private static readonly byte[] EncryptionKey = new byte[32];
		private static readonly byte[] EncryptionIv = new byte[16];

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string EncryptUnicodeToBase64(string text) {
			// The algorithm instance comes from AppHelper.bmn; only the mode is forced to CBC
			// here, and padding is left at that instance's setting.
			SymmetricAlgorithm algorithm = AppHelper.bmn();
			algorithm.Mode = CipherMode.CBC;
			ICryptoTransform transform = algorithm.CreateEncryptor(EncryptionKey, EncryptionIv);
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
			// Text is encrypted as UTF-16 (Encoding.Unicode), so every character contributes two
			// bytes.
			byte[] input = Encoding.Unicode.GetBytes(text);
			cryptoStream.Write(input, 0, input.Length);
			// FlushFinalBlock writes the last padded block; reading the MemoryStream before it
			// would lose the tail of the ciphertext.
			cryptoStream.FlushFinalBlock();
			byte[] output = memoryStream.ToArray();
			memoryStream.Close();
			cryptoStream.Close();
			return Convert.ToBase64String(output);
		}
		/// <summary>
		/// With save true, this first recomputes ComputedKey as a side effect, prepends KeyName to
		/// the fixed text and stores the formatted result in CachedCode; with save false it only
		/// formats the fixed text and stores nothing.
		/// </summary>
		internal static string BuildLicenseCode(bool save) {
			if (save) {
				ComputeMachineKey();
			}
			string code = AppHelper.bmr(5028);
			if (save && KeyName.Length > 0) {
				code = KeyName + code;
			}
			code = EncryptUnicodeToBase64(code);
			// The Base64 string is re-encoded as UTF-16, so these sixteen bytes are the low and
			// high bytes of its first eight characters.
			byte[] bytes = Encoding.Unicode.GetBytes(code);
			code = "";
			for (int i = 0; i < 16; i++) {
				code += bytes[i].ToString(AppHelper.bmr(1980));
			}
			// Each Insert works on the string already lengthened by earlier inserts, so positions
			// 14, 19 and 24 already count the separators added before them; the order of these
			// four calls matters.
			code = AppHelper.bmr(4636) + code + AppHelper.bmr(4640);
			code = code.Insert(9, AppHelper.bmr(492));
			code = code.Insert(14, AppHelper.bmr(492));
			code = code.Insert(19, AppHelper.bmr(492));
			code = code.Insert(24, AppHelper.bmr(492));
			if (save) {
				CachedCode = code;
			}
			return code;
		}
		internal static string ComputeMachineKey() {
			ComputedKey = "";
			// A MessageText of at least 29 characters replaces hardware detection entirely.
			if (MessageText != null && MessageText.Length >= 29) {
				ComputedKey = MessageText;
			} else {
				// Fallback chain: a source is tried only when the previous one throws; if all
				// three throw, the key starts from an empty string.
				try {
					ComputedKey = GetBiosInfo();
				} catch {
					try {
						ComputedKey = GetMacAddressString();
					} catch {
						try {
							ComputedKey = GetProcessorId();
						} catch {
							ComputedKey = "";
						}
					}
				}
			}
			// From here the steps match BuildLicenseCode: suffix, optional KeyName prefix,
			// encryption, sixteen hex bytes, wrapper text and four separators.
			ComputedKey += AppHelper.bmr(5032);
			if (KeyName.Length > 0) {
				ComputedKey = KeyName + ComputedKey;
			}
			ComputedKey = EncryptUnicodeToBase64(ComputedKey);
			byte[] bytes = Encoding.Unicode.GetBytes(ComputedKey);
			ComputedKey = "";
			for (int i = 0; i < 16; i++) {
				ComputedKey += bytes[i].ToString(AppHelper.bmr(1980));
			}
			ComputedKey = AppHelper.bmr(4636) + ComputedKey + AppHelper.bmr(4640);
			ComputedKey = ComputedKey.Insert(9, AppHelper.bmr(492));
			ComputedKey = ComputedKey.Insert(14, AppHelper.bmr(492));
			ComputedKey = ComputedKey.Insert(19, AppHelper.bmr(492));
			ComputedKey = ComputedKey.Insert(24, AppHelper.bmr(492));
			return ComputedKey;
		}
		/// <summary>
		/// Returns 0 when writing throws, otherwise whatever WriteAsciiFile returns: the byte
		/// count, or 33 when WriteFile reports failure.
		/// </summary>
		internal static uint TryWriteAsciiFile(string folder, string name, string content) {
			try {
				uint result = WriteAsciiFile(content, folder, name);
				return result;
			} catch {
				return 0u;
			}
		}
		/// <summary>
		/// Any exception, including a missing file, becomes an empty string, so callers cannot tell
		/// an absent file from an empty one.
		/// </summary>
		internal static string TryReadAsciiFile(string folder, string name) {
			try {
				string result = ReadAsciiFile(folder, name);
				return result;
			} catch {
				return "";
			}
		}
		/// <summary>
		/// The RsaPublicKey is created with the given size and then loaded from its XML form;
		/// callers pass it to VerifySignature.
		/// </summary>
		internal static EncryptedLicenseProvider.RsaPublicKey CreateVerifier(string keyXml, int keySize) {
			EncryptedLicenseProvider.RsaPublicKey publicKey = new EncryptedLicenseProvider.RsaPublicKey(keySize);
			publicKey.FromXmlString(keyXml);
			return publicKey;
		}
		internal static bool VerifySignature(EncryptedLicenseProvider.RsaPublicKey publicKey, byte[] data, byte[] signature) {
			bool result = publicKey.VerifyHash(data, signature);
			return result;
		}
		/// <summary>
		/// Reads the whole file into one array sized from Length (cast to int), looping because a
		/// single Read may return fewer bytes than requested.
		/// </summary>
		internal static byte[] ReadFileBytes(string path) {
			byte[] array;
			using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				int num = 0;
				long length = fileStream.Length;
				int i = (int)length;
				array = new byte[i];
				while (i > 0) {
					int num2 = fileStream.Read(array, num, i);
					num += num2;
					i -= num2;
				}
			}
			return array;
		}
		public static void WriteFileBytes(string path, byte[] data) {
			// FileMode.Create truncates an existing file, so the array replaces its whole content.
			using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) {
				fileStream.Write(data, 0, data.Length);
			}
		}
		private static string ReadAsciiFile(string folder, string name) {
			// Win32 CreateFile with GENERIC_READ, FILE_SHARE_READ and OPEN_EXISTING; the path is
			// folder, a separator from AppHelper.bmr, and name.
			uint num = CreateFile(folder + AppHelper.bmr(4724) + name, 2147483648u, 1u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
			// 4294967295 is INVALID_HANDLE_VALUE seen as uint; the thrown exception is turned into
			// "" by TryReadAsciiFile.
			if (num == 4294967295u) {
				throw new Exception(folder);
			}
			uint num2 = GetFileSize(num, IntPtr.Zero);
			byte[] array = new byte[(long)num2];
			uint num3 = 0u;
			ReadFile(num, array, num2, ref num3, IntPtr.Zero);
			CloseHandle(num);
			return Encoding.ASCII.GetString(array, 0, array.Length);
		}
		private static uint WriteAsciiFile(string content, string folder, string name) {
			uint result = 0u;
			byte[] bytes = Encoding.ASCII.GetBytes(content);
			uint num = default(uint);
			checked {
				// GENERIC_WRITE with CREATE_ALWAYS, so an existing file is overwritten.
				num = CreateFile(folder + AppHelper.bmr(4724) + name, 1073741824u, 2u, IntPtr.Zero, 2u, 0u, IntPtr.Zero);
			}
			bool flag = WriteFile(num, bytes, (uint)bytes.Length, ref result, IntPtr.Zero);
			CloseHandle(num);
			if (!flag) {
				return 33u;
			}
			return result;
		}
		private static string GetProcessorId() {
			// HasProductName is set after the attempt whether or not it succeeded, so a failed
			// query is not repeated; the result is cached in CompanyName.
			if (!HasProductName) {
				try {
					string text = string.Empty;
					ManagementClass managementClass = new ManagementClass(AppHelper.bmr(5036));
					ManagementObjectCollection instances = managementClass.GetInstances();
					// Takes the property from the first instance that yields a non-empty value;
					// instances that throw are skipped.
					foreach (ManagementObject managementObject in instances) {
						bool flag = text == string.Empty;
						if (flag) {
							try {
								text = managementObject.Properties[AppHelper.bmr(5040)].Value.ToString();
								bool flag2 = text.Length == 0;
								if (flag2) {
									text = string.Empty;
								} else {
									break;
								}
							} catch {
							}
						}
					}
					CompanyName = text;
				} catch {
				}
				HasProductName = true;
			}
			bool flag3 = CompanyName == string.Empty;
			if (flag3) {
				// An empty result falls back to a fixed constant, so this method never returns an
				// empty string.
				CompanyName = "254754AA056C";
			}
			return CompanyName;
		}
		private static string GetBiosInfo() {
			if (!BiosInfoLoaded) {
				// The flag is set before querying, so a failing WMI call is not retried on later
				// calls.
				BiosInfoLoaded = true;
				try {
					ManagementObjectCollection managementObjectCollection = GetWmiInstances(AppHelper.bmr(5044));
					// Concatenates one property from each of three names; GetFirstPropertyValue
					// enumerates the same collection again for each.
					BiosInfoCache = GetFirstPropertyValue(managementObjectCollection, AppHelper.bmr(5048)) + GetFirstPropertyValue(managementObjectCollection, AppHelper.bmr(5052)) + GetFirstPropertyValue(managementObjectCollection, AppHelper.bmr(5056));
				} catch {
				}
				bool flag = BiosInfoCache == string.Empty;
				if (flag) {
					BiosInfoCache = "FLYTBIRDSYS";
				}
			}
			return BiosInfoCache;
		}
		private static string GetDiskSerial() {
			if (!DiskSerialLoaded) {
				try {
					// A non-empty value from GetPrimaryAdapterId is used as is; the WMI scan below
					// runs only when it is empty.
					string text = GetPrimaryAdapterId();
					bool flag = text.Length == 0;
					if (flag) {
						text = string.Empty;
						ManagementClass managementClass = new ManagementClass(AppHelper.bmr(5060));
						ManagementObjectCollection instances = managementClass.GetInstances();
						foreach (ManagementObject managementObject in instances) {
							bool flag2 = text != string.Empty;
							if (flag2) {
								break;
							}
							try {
								// An instance qualifies only when its boolean property is true and
								// its text property is non-empty; the first match is upper-cased
								// with separators stripped.
								bool flag3 = managementObject[AppHelper.bmr(5064)] != null && (bool)managementObject[AppHelper.bmr(5064)] && managementObject[AppHelper.bmr(5068)] != null && managementObject[AppHelper.bmr(5068)].ToString().Length > 0;
								if (flag3) {
									text = managementObject[AppHelper.bmr(5068)].ToString().ToUpper();
									text = text.Replace(AppHelper.bmr(4724), "");
								}
							} catch {
							}
						}
					}
					DiskSerialCache = text;
				} catch {
				}
				DiskSerialLoaded = true;
			}
			bool flag4 = DiskSerialCache == string.Empty;
			if (flag4) {
				DiskSerialCache = "ETSS5PHP3T**2T6MYSQL5FFX";
			}
			return DiskSerialCache;
		}
		internal static bool IsKnownMac(string value) {
			bool result;
			// FeatureTable is filled by GetMacAddressId, so this returns false for every value
			// until that method has run.
			if (!FeatureTable.Contains(value)) {
				result = false;
			} else {
				result = true;
			}
			return result;
		}
		private static string GetMacAddressId() {
			if (!HasLicenseeOrganization) {
				try {
					List<string> list = new List<string>();
					ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(AppHelper.bmr(5072));
					foreach (ManagementObject managementObject in managementObjectSearcher.Get()) {
						// Collects, without separators, the addresses of WMI entries whose
						// property contains a given substring; only interfaces found in this list
						// can become the chosen adapter.
						bool flag = managementObject[AppHelper.bmr(5076)].ToString().Contains(AppHelper.bmr(5080));
						if (flag) {
							string item = managementObject[AppHelper.bmr(5084)].ToString().Replace(AppHelper.bmr(4724), "");
							list.Add(item);
						}
					}
					string text = "";
					int num = int.MaxValue;
					string text2 = "";
					foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces()) {
						// Only Ethernet-type interfaces with IPv4 support are considered.
						bool flag2 = networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || networkInterface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx || networkInterface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT;
						if (flag2) {
							bool flag3 = networkInterface.Supports(NetworkInterfaceComponent.IPv4);
							if (flag3) {
								string text3 = networkInterface.GetPhysicalAddress().ToString();
								try {
									bool flag4 = text3 != null && text3.Length > 0;
									if (flag4) {
										text2 = "";
										bool flag5 = text3.Length > 0;
										if (flag5) {
											// Splits the hex address into pairs joined by the
											// separator; with a two-character address "AABB" this
											// gives "AA", separator, "BB", and an odd trailing
											// character is dropped.
											for (int i = 0; i < text3.Length / 2; i++) {
												bool flag6 = i > 0;
												if (flag6) {
													text2 += AppHelper.bmr(492);
												}
												text2 += text3.Substring(i * 2, 2);
											}
											// Every qualifying interface adds a four-character hex
											// tag built from bytes 3 and 11 of AppHelper.bmo's
											// output; an Add that throws, for example on a
											// duplicate key, is swallowed by the surrounding
											// catch.
											byte[] array = AppHelper.bmo(Encoding.Unicode.GetBytes(text2));
											string text4 = array[3].ToString(AppHelper.bmr(1980));
											text4 += array[11].ToString(AppHelper.bmr(1980));
											FeatureTable.Add(text4, text4);
										}
									}
								} catch {
								}
								bool flag7 = list.Contains(text3);
								if (flag7) {
									IPv4InterfaceProperties iPv4Properties = networkInterface.GetIPProperties().GetIPv4Properties();
									// Among listed adapters the one with the lowest IPv4 interface
									// index wins; num starts at int.MaxValue so the first
									// candidate always qualifies.
									bool flag8 = iPv4Properties != null && iPv4Properties.Index < num;
									if (flag8) {
										num = iPv4Properties.Index;
										text = text3;
									}
								}
							}
						}
					}
					text2 = "";
					bool flag9 = text.Length > 0;
					if (flag9) {
						for (int j = 0; j < text.Length / 2; j++) {
							bool flag10 = j > 0;
							if (flag10) {
								text2 += AppHelper.bmr(492);
							}
							text2 += text.Substring(j * 2, 2);
						}
						LicenseeOrganization = text2;
					} else {
						// With no chosen adapter, or when the query throws, the disk serial is
						// used instead.
						LicenseeOrganization = GetDiskSerial();
					}
				} catch {
					LicenseeOrganization = GetDiskSerial();
				}
				HasLicenseeOrganization = true;
				bool flag11 = LicenseeOrganization == string.Empty;
				if (flag11) {
					LicenseeOrganization = "";
				}
			}
			return LicenseeOrganization;
		}
		internal static string GetWmiProperty(string className, string propertyName) {
			string text = "";
			try {
				ManagementClass managementClass = new ManagementClass(className);
				ManagementObjectCollection instances = managementClass.GetInstances();
				foreach (ManagementObject managementObject in instances) {
					// Takes the property from the first instance whose value converts to text; a
					// null value throws inside the inner try, and the loop moves on to the next
					// instance.
					bool flag = text == "";
					if (flag) {
						try {
							text = managementObject[propertyName].ToString();
							break;
						} catch {
							text = "";
						}
					}
				}
			} catch {
				text = "";
			}
			return text;
		}
		internal static string GetFirstPropertyValue(ManagementObjectCollection instances, string propertyName) {
			string text = "";
			try {
				// Works on an already fetched collection, so several properties can be read from
				// one query.
				foreach (ManagementObject managementObject in instances) {
					bool flag = text == "";
					if (flag) {
						try {
							text = managementObject[propertyName].ToString();
							break;
						} catch {
							text = "";
						}
					}
				}
			} catch {
				text = "";
			}
			return text;
		}
		internal static ManagementObjectCollection GetWmiInstances(string className) {
			ManagementClass managementClass = new ManagementClass(className);
			return managementClass.GetInstances();
		}
		private static string GetComputerSystemId() {
			if (!ComputerSystemLoaded) {
				try {
					ComputerSystemLoaded = true;
					ManagementObjectCollection managementObjectCollection = GetWmiInstances(AppHelper.bmr(5088));
					// Concatenates four properties of the computer-system class; any exception
					// leaves the cached value empty, and the flag set above stops a retry.
					ComputerSystemId = GetFirstPropertyValue(managementObjectCollection, AppHelper.bmr(5052)) + GetFirstPropertyValue(managementObjectCollection, AppHelper.bmr(5092)) + GetFirstPropertyValue(managementObjectCollection, AppHelper.bmr(5096)) + GetFirstPropertyValue(managementObjectCollection, AppHelper.bmr(596));
				} catch {
					ComputerSystemId = "";
				}
			}
			return ComputerSystemId;
		}
		private static string GetBoardSerial() {
			if (!BoardSerialLoaded) {
				try {
					BoardSerialLoaded = true;
					// Cached after the first call; GetWmiProperty already returns "" on its own
					// failures.
					BoardSerialCache = GetWmiProperty(AppHelper.bmr(5100), AppHelper.bmr(5056));
				} catch {
					BoardSerialCache = "";
				}
			}
			return BoardSerialCache;
		}
	}
}
