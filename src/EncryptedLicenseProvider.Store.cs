/*
 * Writes one encrypted license payload to several stores: a current-user registry key named from
 * the code, an optional second key named from ComputedKey, a file beside the type's assembly,
 * files in matching subfolders of the Personal folder and of qualifying drives, and a file under
 * CommonApplicationData. Each store has its own empty catch, so a failing store is skipped
 * silently and the rest still run. WriteToMatchingDirectory finds the subfolder by scanning
 * letters from a start letter that StoreLicense derives from the code.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using a;

namespace Licensing
{
	internal partial class EncryptedLicenseProvider : LicenseProvider
	{
		internal static void StoreLicense(ref LicenseData license, Type type, bool saveComputedKey, string overrideCode)
		{
			// CachedCode is used unless overrideCode is non-null and non-empty.
			string code = CachedCode;
			if (overrideCode != null && overrideCode.Length > 0)
			{
				code = overrideCode;
			}
			if (saveComputedKey)
			{
				try
				{
					string baseKey = MessagePlaceholders.ProductNameKey;
					string subKey = ComputedKey + AppHelper.bmr(612);
					Microsoft.Win32.RegistryKey root = Microsoft.Win32.Registry.CurrentUser;
					// The key is opened read-only, created if missing, then reopened writable,
					// because SetValue needs a writable handle.
					Microsoft.Win32.RegistryKey key = root.OpenSubKey(baseKey + subKey, false);
					if (key == null)
					{
						root = Microsoft.Win32.Registry.CurrentUser;
						key = root.CreateSubKey(baseKey + subKey);
					}
					root = Microsoft.Win32.Registry.CurrentUser;
					key = root.OpenSubKey(baseKey + subKey, true);
					if (key != null)
					{
						string payload = license.EncryptPayload(KeyMaterial, KeyBuffer);
						key.SetValue(AppHelper.bmr(1920), payload);
						key.Close();
					}
				}
				catch
				{
				}
			}
			try
			{
				string baseKey = MessagePlaceholders.ProductNameKey;
				string subKey = code + AppHelper.bmr(612);
				Microsoft.Win32.RegistryKey root = Microsoft.Win32.Registry.CurrentUser;
				Microsoft.Win32.RegistryKey key = root.OpenSubKey(baseKey + subKey, false);
				if (key == null)
				{
					root = Microsoft.Win32.Registry.CurrentUser;
					key = root.CreateSubKey(baseKey + subKey);
				}
				root = Microsoft.Win32.Registry.CurrentUser;
				key = root.OpenSubKey(baseKey + subKey, true);
				if (key != null)
				{
					string payload = license.EncryptPayload(KeyMaterial, KeyBuffer);
					key.SetValue(AppHelper.bmr(1920), payload);
					key.Close();
				}
			}
			catch
			{
			}
			try
			{
				if (AppHelper.bmv(type.Assembly).ToString().Length > 0 && File.Exists(AppHelper.bmv(type.Assembly).ToString()))
				{
					TryWriteAsciiFile(Path.GetDirectoryName(AppHelper.bmv(type.Assembly).ToString()), code, license.EncryptPayload(KeyMaterial, KeyBuffer));
				}
			}
			catch
			{
			}
			try
			{
				// An empty code makes this indexing throw, which skips the Personal folder and
				// every drive. Example: code "k" gives byte 107, which is above 26, so 107 & 0xF =
				// 11 and 11 + 64 = 75 ('K').
				byte driveLetter = (byte)Encoding.UTF8.GetBytes(code)[0];
				driveLetter = (byte)(driveLetter & 0xFFu);
				if (driveLetter > 26)
				{
					driveLetter = (byte)(driveLetter & 0xF);
				}
				driveLetter = (byte)(driveLetter + 64);
				string payload = license.EncryptPayload(KeyMaterial, KeyBuffer);
				WriteToMatchingDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal), code, payload, driveLetter);
				DriveInfo[] drives = DriveInfo.GetDrives();
				foreach (DriveInfo drive in drives)
				{
					try
					{
						// A drive is used only if it is ready and both its format and upper-cased
						// type match the strings from AppHelper.bmr; a failing drive is skipped.
						if (drive.IsReady && drive.DriveFormat == AppHelper.bmr(4940) && drive.DriveType.ToString().ToUpper() == AppHelper.bmr(4944))
						{
							WriteToMatchingDirectory(drive.Name, code, payload, driveLetter);
						}
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
			try
			{
				// FileMode.Create truncates any existing file, and the payload is written as
				// UTF-16 bytes.
				FileStream fileStream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + MessagePlaceholders.ManufacturerKey + code, FileMode.Create, FileAccess.ReadWrite);
				byte[] bytes = Encoding.Unicode.GetBytes(license.EncryptPayload(KeyMaterial, KeyBuffer));
				fileStream.Write(bytes, 0, bytes.Length);
				fileStream.Close();
			}
			catch
			{
			}
		}

		private static void WriteToMatchingDirectory(string root, string code, string payload, int startLetter)
		{
			try
			{
				byte letter = (byte)startLetter;
				// The letter is incremented before its first use, so the scan starts one past
				// startLetter and wraps from 'Z' (90) to 'A' (65), trying at most 26 letters. With
				// startLetter 75 it tries 'L' first.
				for (int i = 0; i < 26; i++)
				{
					letter = (byte)(letter + 1);
					if (letter > 90)
					{
						letter = 65;
					}
					string[] directories = Directory.GetDirectories(root, Encoding.ASCII.GetString(new byte[1]
					{
						letter
					}) + AppHelper.bmr(1656));
					if (directories == null || directories.Length <= 0)
					{
						continue;
					}
					try
					{
						// Only the first matching directory is tried; a successful write stops the
						// scan, while a throw moves on to the next letter.
						TryWriteAsciiFile(directories[0], code, payload);
						break;
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}
	}
}
