/*
 * Verifies a license blob against an RSA key. On first use, the key is read from an embedded
 * resource, decrypted with a CBC-mode cipher, split by ReadChunk into components, and cached in
 * the shared RsaKey field. The blob is then split and passed to VerifySignature.
 */
namespace Licensing {
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
internal partial class EncryptedLicenseProvider: LicenseProvider {
internal partial class LicenseKeyLoader {
[MethodImpl(MethodImplOptions.NoInlining)] internal static bool VerifyLicense(byte[] e) {
try {
try {
// The key is built only once. Any exception in this block is swallowed, so verification still runs
// with whatever RsaKey holds.
if (RsaKey == null) {
BinaryReader x = new BinaryReader(Type.GetTypeFromHandle(Licensing.EntityTypeHandles.e53w34m968awCm9P85taUZe(33554542)).Assembly.GetManifestResourceStream(a.AppHelper.bmr(5344)));
x.BaseStream.Position = 0L;
byte[] y = x.ReadBytes((Int32)x.BaseStream.Length);
// Key and IV placeholders: supply the real values at build time.
byte[] @as = new byte[32];
byte[] by = new byte[16];
var @do = a.AppHelper.bmn();
@do.Mode = CipherMode.CBC;
var @if = @do.CreateDecryptor(@as, by);
var @in = new MemoryStream();
var @is = new CryptoStream(@in, @if, CryptoStreamMode.Write);
@is.Write(y, 0, y.Length);
@is.FlushFinalBlock();
var on = @in.ToArray();
@in.Close();
@is.Close();
x.Close();
RsaKey = new RsaPublicKey(1024);
var @or = 0;
RsaKey.Modulus = new RsaKeyComponent(ReadChunk(ref @or, on));
RsaKey.PublicExponent = new RsaKeyComponent(ReadChunk(ref @or, on));
// Private components are read only when at least two decrypted bytes remain after the modulus and
// exponent.
if (@or < on.Length - 1) {
RsaKey.PrimeP = new RsaKeyComponent(ReadChunk(ref @or, on));
RsaKey.PrimeQ = new RsaKeyComponent(ReadChunk(ref @or, on));
RsaKey.ExponentP = new RsaKeyComponent(ReadChunk(ref @or, on));
RsaKey.ExponentQ = new RsaKeyComponent(ReadChunk(ref @or, on));
RsaKey.InverseQ = new RsaKeyComponent(ReadChunk(ref @or, on));
RsaKey.PrivateExponent = new RsaKeyComponent(ReadChunk(ref @or, on));
}
}
} catch {
}
if (e == null) return false;
var @add = new MemoryStream(e);
var @and = new BinaryReader(@add);
@add.Position = 0L;
// The blob starts with a 4-byte little-endian length N, followed by N bytes (cap) and then the
// remainder (caq). For example, a 140-byte blob with N=128 gives 8 remainder bytes.
byte[] cap = @and.ReadBytes(@and.ReadInt32()), caq = @and.ReadBytes((int)(@add.Length - 4L - cap.Length));
@and.Close();
if (EncryptedLicenseProvider.VerifySignature(RsaKey, caq, cap)) return true;
return false;
} catch {
// A malformed length or truncated blob throws here and yields false.
return false;
}
}
}
}
}
