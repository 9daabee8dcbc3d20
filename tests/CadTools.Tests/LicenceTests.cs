using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Threading;
using a;
using LicenseServers;
using Licensing;
using Microsoft.Win32;
using Xunit;
using static a.AppHelper;
using static Licensing.EncryptedLicenseProvider;

[LicenseProvider(typeof(EncryptedLicenseProvider))]
public class LicensedComponent
{
}

/// <summary>
/// The licence check and the parts it rests on. No vendor-signed licence can exist here, so the
/// parts behind it start by building their classes directly. Hidden strings are tokens (bmr(n)):
/// where one decides the outcome, the comment says so and the test asserts what the code does
/// with the token.
/// </summary>
public class LicenceTests : IDisposable
{
    private static RuntimeServices.Host Host => RuntimeServices.Host.GetCurrent();
    private readonly string code = BuildLicenseCode(true);

    public LicenceTests()
    {
        Host.PendingExit = RuntimeServices.ExitReason.None;
        Host.Events.Clear();
        Host.Requests.Clear();
    }

    public void Dispose() => Nested.CleanStore();

    // ---- GetLicense through LicenseManager

    [Fact]
    public void GetLicense_RefusesWithoutALicenceFileSignedByTheVendor()
    {
        Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(LicensedComponent)));
        Assert.Equal(1, ErrorInfo.ep);
        Assert.Contains(code, ErrorInfo.et);

        // The path's format is hidden string 4912, so the path is that token, relative to the working directory.
        string path = BuildLicenseErrorMessage(code);
        Assert.Equal(bmr(4912), path);
        try
        {
            File.WriteAllBytes(path, Signed(new byte[128], Body(5352, bmr(1920))));
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(LicensedComponent)));
            Assert.False(IsLicensed);
        }
        finally
        {
            File.Delete(path);
        }
    }

    // ---- machine code

    [Fact]
    public void MachineCode_IsBuiltFromTheCodesOwnFallbacksWithoutWmi()
    {
        // The code is hidden string 5028 in the code's shape; the machine key takes GetBiosInfo's own
        // fallback, as Mono has no WMI.
        Assert.Equal(Shape(bmr(5028)), code);
        Assert.Equal(code, CachedCode);
        Assert.Equal(Shape("FLYTBIRDSYS" + bmr(5032)), ComputeMachineKey());
        // The variants differ only in sources that all fall back alike without WMI.
        string one = BuildKeyOne(true, true, true, true, true, true, false);
        Assert.Equal(one, BuildKeyTwo(true, true, true, true, true, true, false));
        Assert.Equal(one, BuildKeyThree(true, true, true, true, true, true, false));
    }

    [Fact]
    public void MachineKey_CopiesEnabledGroupsAndFillsDisabledOnesFromTheHashOfTheKeySoFar()
    {
        // Processor, BIOS and board off; disk, device and system copied from the cache.
        string key = BuildKeyFromCache("AAAA-BBBB-CCCC-DDDD-EEEE-FFFF", false, true, false, true, true, false);
        string soFar = "AAAA-";
        soFar += Fill(soFar, 6, 7) + "-CCCC-";
        soFar += Fill(soFar, 2, 14) + "-EEEE-";
        Assert.Equal(soFar + Fill(soFar, 6, 8), key);
        // Nothing enabled: the hardware path fills exactly as the cache path does.
        string none = BuildKeyFromCache("AAAA-BBBB-CCCC-DDDD-EEEE-FFFF", false, false, false, false, false, false);
        Assert.StartsWith("1234-", none);
        Assert.Equal(none, BuildKeyOne(false, false, false, false, false, false, false));
        Assert.Equal(none, BuildKeyTwo(false, false, false, false, false, false, false));
        Assert.Equal(none, BuildKeyThree(false, false, false, false, false, false, false));
    }

    [Fact]
    public void MachineKey_TakesACachedKeyOfAtLeast29Characters()
    {
        const string cache = "AAAA-BBBB-CCCC-DDDD-EEEE-FFFF";
        Type provider = typeof(EncryptedLicenseProvider);
        try
        {
            foreach (string field in new[] { "TrialText", "UserText", "ContextText" }) Nested.Set(provider, field, cache);
            Assert.Equal(cache, BuildKeyOne(true, true, true, true, true, true, true));
            Assert.Equal(cache, BuildKeyTwo(true, true, true, true, true, true, true));
            Assert.Equal(cache, BuildKeyThree(true, true, true, true, true, true, true));
            Nested.Set(provider, "TrialText", cache.Substring(1));
            Assert.Equal(BuildKeyOne(true, true, true, true, true, true, false), BuildKeyOne(true, true, true, true, true, true, true));
        }
        finally
        {
            foreach (string field in new[] { "TrialText", "UserText", "ContextText" }) Nested.Set(provider, field, "");
        }
    }

    // ---- licence state store

    [Fact]
    public void StoreLicense_WritesTheEncryptedStateUnderTheMachineCode()
    {
        LicenseData data = new LicenseData { Serial = 42 };
        StoreLicense(ref data, typeof(EncryptedLicenseProvider), false, null);

        string stored;
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Nested.RegistryKey(code)))
            stored = (string)key.GetValue(bmr(1920));
        Assert.Equal(data.EncryptPayload(KeyMaterial, KeyBuffer), stored);
        Assert.Equal(stored, Encoding.Unicode.GetString(File.ReadAllBytes(Nested.StoreFile(code))));
        // AES text of key, value, key, ... joined by hidden string 2372 (a token here).
        string clear;
        using (ICryptoTransform aes = Rijndael.Create().CreateDecryptor(KeyMaterial, KeyBuffer))
        {
            byte[] cipher = Convert.FromBase64String(stored);
            clear = Encoding.Unicode.GetString(aes.TransformFinalBlock(cipher, 0, cipher.Length));
        }
        Assert.StartsWith(string.Join(bmr(2372), MessagePlaceholders.LicenseTypeKey, "0", MessagePlaceholders.LicenseLevelKey, "0"), clear);
        Assert.Contains(string.Join(bmr(2372), MessagePlaceholders.SerialKey, "42"), clear);
    }

    [Fact]
    public void DecryptPayload_ReadsOnlyBarSeparatedPairs_AndRefusesADateItCannotRead()
    {
        // EncryptPayload separates with hidden string 2372 (a token here) while DecryptPayload splits on
        // '|': its own text is one piece, so nothing is read back and the defaults stay.
        LicenseData read = new LicenseData();
        Assert.True(read.DecryptPayload(new LicenseData { Serial = 42 }.EncryptPayload(KeyMaterial, KeyBuffer), KeyMaterial, KeyBuffer));
        Assert.Equal(0UL, read.Serial);
        // A '|' inside a written value does split: this customer name lines up as pairs.
        Assert.True(read.DecryptPayload(Named("|x|" + MessagePlaceholders.IssueDateKey + "|20240229|"), KeyMaterial, KeyBuffer));
        Assert.Equal(new DateTime(2024, 2, 29), read.IssueDate);
        Assert.False(read.DecryptPayload(Named("|x|" + MessagePlaceholders.IssueDateKey + "|2024|"), KeyMaterial, KeyBuffer));
    }

    // ---- licence verification

    [Fact]
    public void LicenseKeyLoader_RefusesWithoutTheVendorsKey()
    {
        byte[] licence = Signed(new byte[128], Body(5352, bmr(1920)));
        // The vendor's public key is hidden string 4984, a token and not key XML: nothing verifies.
        Assert.False(new LicenseKeyLoader().VerifySignature(licence));
        // VerifyLicense's key is the hidden resource named by string 5344, absent here.
        Assert.False(LicenseKeyLoader.VerifyLicense(licence));
    }

    [Fact]
    public void TryLoad_ReadsTheOptionsBody_AndAnyLimitClearsAllowImport()
    {
        // The option keys are the string table's entries 5348, 5352, ... (tokens here); a true value is
        // hidden string 1920, a text value base64 UTF-16.
        string yes = bmr(1920);
        LicenseKeyLoader loader = new LicenseKeyLoader();
        Assert.True(loader.TryLoad(Signed(new byte[4], Body(5352, yes, 5356, Convert.ToBase64String(Encoding.Unicode.GetBytes("CadTools")),
            5436, "7", 5468, "20300102", 5504, yes))));
        Assert.True(loader.CheckOnStartup);
        Assert.Equal("CadTools", loader.ProductName);
        Assert.Equal(7, loader.TrialDays);
        Assert.Equal(new DateTime(2030, 1, 2), loader.IssuedOn);
        Assert.True(loader.AllowImport);

        LicenseKeyLoader limited = new LicenseKeyLoader();
        Assert.True(limited.TryLoad(Signed(new byte[4], Body(5504, yes, 5456, yes))));
        Assert.True(limited.IsRestricted);
        Assert.False(limited.AllowImport);

        Assert.False(new LicenseKeyLoader().TryLoad(Signed(new byte[4], Body(5436, "seven"))));
    }

    [Fact]
    public void RsaPublicKey_AcceptsAPkcs1Md5Signature_AndRejectsAChangedByte()
    {
        byte[] data = Encoding.ASCII.GetBytes("licence body");
        using (RSACryptoServiceProvider signer = new RSACryptoServiceProvider(1024))
        {
            byte[] signature = signer.SignData(data, "MD5");
            RsaPublicKey key = new RsaPublicKey(1024);
            key.ImportParameters(signer.ExportParameters(false));
            Assert.True(key.VerifyHash(data, signature));
            signature[64] ^= 1;
            Assert.False(key.VerifyHash(data, signature));
            signature[64] ^= 1;
            data[0] ^= 1;
            Assert.False(key.VerifyHash(data, signature));
        }
    }

    // ---- online activation

    [Fact]
    public void CheckActivation_Refused_EndsTheSessionOnceItsIntervalHasPassed()
    {
        int port = Nested.FreePort();
        using (ActivationSoapServer server = new ActivationSoapServer(port))
        {
            ActivationChecker checker = ActivationChecker.Instance =
                new ActivationChecker(7, Encoding.Unicode.GetBytes(code), Guid.NewGuid(), 1, "http://127.0.0.1:" + port + "/", 10, Quiet(false));
            checker.CheckTimer = new Timer(_ => { });

            checker.CheckActivation(null);
            Assert.Equal(RuntimeServices.ExitReason.None, Host.PendingExit);
            // Activate's SOAP method name is hidden string 5640: the client rejects the token before
            // sending, so the stand-in never sees a request and the deadline does not move.
            Assert.Equal(0, server.Requests);

            Thread.Sleep(1100);
            checker.CheckActivation(null);
            Assert.Equal(RuntimeServices.ExitReason.LicenseExpired, Host.PendingExit);
            Assert.Null(checker.CheckTimer);
            Assert.Null(ActivationChecker.Instance);
        }
    }

    // ---- floating-licence renewal

    [Fact]
    public void SendRequest_Refused_TerminatesThisInstanceOnceItsIntervalHasPassed()
    {
        using (LicenseTcpServer server = new LicenseTcpServer(Nested.FreePort()))
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            ChannelRegistry registry = new ChannelRegistry(7, Encoding.Unicode.GetBytes(code), Guid.NewGuid(), 1, code, 10, Quiet(false), null,
                new ChannelFactory<ILicenseService>(binding, new EndpointAddress(server.Url))) { TcpBinding = binding, EndpointUrl = server.Url };
            registry.RenewalTimer = new Timer(_ => { });
            Thread.Sleep(1100);

            // An accepted reply would move the deadline; the stand-in's reply fails VerifyLicense.
            registry.SendRequest(null);
            registry.CloseChannel();
            Assert.Equal(1, server.Requests);
            Assert.Contains(registry.InstanceId, RuntimeServices.Host.Terminations);
            Assert.Equal(RuntimeServices.ExitReason.LicenseExpired, Host.PendingExit);
            Assert.Null(registry.RenewalTimer);
        }
    }

    // ---- enforcement

    [Fact]
    public void Enforcement_LimitReachedRaisesTheExpiryEvent_OrTheSupportEvent()
    {
        LicenseKeyLoader loader = Quiet(false);
        loader.IssuedOn = DateTime.Today.AddDays(-1);
        LicenseData data = new LicenseData { Version = 30, ExpiryDate = DateTime.Today.AddDays(-2), LicenseLevel = 59 };
        foreach (string task in new[] { "ExpiryCheckTask", "ExpiryCheckTask2", "UsageCountTask", "LicenseHolder" })
        {
            Host.Events.Clear();
            Nested.Tick(Nested.Task(task, loader, data, Nested.Settings(4)));
            Assert.Equal(RuntimeServices.RuntimeEvent.LicenseExpired, Assert.Single(Host.Events));
        }
        // UsageCountTask counted two more days of use (31 allowed); LicenseHolder a 60th use (60 allowed).
        Assert.Equal(32, data.Version);
        Assert.Equal(60, Host.UsageCount);
        Assert.Contains("remove assembly " + Host.GetInstallPath(), Host.Requests);

        Host.Events.Clear();
        loader.IsSupportIncluded = true;
        Nested.Tick(Nested.Task("ExpiryCheckTask", loader, data, Nested.Settings(4)));
        Assert.Equal(RuntimeServices.RuntimeEvent.SupportLicenseExpired, Assert.Single(Host.Events));
    }

    [Fact]
    public void Enforcement_TeamLicenceActsOnlyAtItsThreshold()
    {
        LicenseKeyLoader loader = Quiet(true);
        object settings = Nested.Settings(2);
        object minutes = Nested.Task("ExpiryCheckTask", loader, new LicenseData(), settings);
        Nested.Tick(minutes);
        Nested.Tick(minutes);
        Assert.Empty(Host.Events);
        Assert.Equal(1, Nested.Get(settings, "TimeoutSeconds"));

        Nested.Tick(Nested.Task("LicenseHolder", loader, new LicenseData { LicenseLevel = 59 }, settings));
        Assert.Equal(RuntimeServices.RuntimeEvent.LicenseExpired, Assert.Single(Host.Events));
    }

    [Fact]
    public void Enforcement_BelowTheLimitNothingHappens()
    {
        LicenseKeyLoader loader = Quiet(false);
        object settings = Nested.Settings(1);
        LicenseData data = new LicenseData { Version = 31, LicenseLevel = 10 };
        foreach (string task in new[] { "ExpiryCheckTask2", "UsageCountTask", "LicenseHolder" })
            Nested.Tick(Nested.Task(task, loader, data, settings));
        Assert.Empty(Host.Events);
        Assert.Equal(0, Nested.Get(settings, "TimeoutSeconds"));
        Assert.Equal(11, Host.UsageCount);
    }

    // ---- shared

    /// <summary>
    /// A loader whose expiry shows no message and ends nothing: with ShowSplash the code calls
    /// TerminateProcess / EnableWindow (kernel32 / user32: absent on Linux and swallowed, but on
    /// Windows it would end the test run), and the message flags call MessageBox, which fails
    /// without DISPLAY and is swallowed but would wait for a click on a desktop.
    /// </summary>
    private static LicenseKeyLoader Quiet(bool team) => new LicenseKeyLoader
    {
        IsTeamLicense = team, ShowSplash = false, IsMessageEnabled = false,
        IsHardwareBound = false, IsMultiMachine = false, IsVolume = false, IsGovernment = false,
    };

    /// <summary>The licence file layout: Int32 length, that many signature bytes, then the body.</summary>
    private static byte[] Signed(byte[] signature, string body) =>
        BitConverter.GetBytes(signature.Length).Concat(signature).Concat(Encoding.Unicode.GetBytes(body)).ToArray();

    /// <summary>Key/value text joined by '|'; an int stands for the hidden string of that number.</summary>
    private static string Body(params object[] items) => string.Join("|", items.Select(x => x is int n ? bmr(n) : (string)x));

    private static string Fill(string keySoFar, int first, int second)
    {
        byte[] hash = bmo(Encoding.Unicode.GetBytes(keySoFar));
        return hash[first].ToString("X") + hash[second].ToString("X");
    }

    /// <summary>The machine code's shape: the AES/base64 text's first 16 UTF-16 bytes in hidden format
    /// 1980, between hidden strings 4636 and 4640, hidden string 492 inserted at 9, 14, 19 and 24.</summary>
    private static string Shape(string text)
    {
        byte[] bytes = Encoding.Unicode.GetBytes(EncryptUnicodeToBase64(text));
        string shape = bmr(4636) + string.Concat(bytes.Take(16).Select(b => b.ToString(bmr(1980)))) + bmr(4640);
        foreach (int at in new[] { 9, 14, 19, 24 }) shape = shape.Insert(at, bmr(492));
        return shape;
    }

    private static string Named(string customerName) => new LicenseData { CustomerName = customerName }.EncryptPayload(KeyMaterial, KeyBuffer);
}
