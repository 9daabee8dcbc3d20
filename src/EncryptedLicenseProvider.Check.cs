using System;
using System.ComponentModel;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using a;

namespace Licensing
{
    internal partial class EncryptedLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// The licence check. The licence file is named after this machine's code and must carry
        /// the vendor's signature and a readable body. Refused: ErrorInfo holds the refusal, and
        /// it is thrown when exceptions are allowed. Licensed: the checks the licence's options
        /// call for are started.
        /// </summary>
        private License bsa(LicenseContext context, Type type, object instance, bool allowExceptions, bool p4, bool p5, bool p6,
            string p7, string p8, object p9, bool p10, bool p11, bool p12)
        {
            string code = BuildLicenseCode(true);
            string path = BuildLicenseErrorMessage(code);
            LicenseKeyLoader loader = new LicenseKeyLoader();
            byte[] data = File.Exists(path) ? ReadFileBytes(path) : null;
            if (data == null || !loader.VerifySignature(data) || !loader.TryLoad(data))
            {
                IsLicensed = false;
                Status = 1;
                ErrorInfo.ep = 1;
                ErrorInfo.et = "\nNo valid licence for machine code " + code + ".\n";
                if (allowExceptions) throw new LicenseException(type, instance, ErrorInfo.et);
                return null;
            }

            bool first = CurrentLicense == null;
            CurrentLicense = loader;
            IsLicensed = true;
            IsValidated = true;
            Status = 0;
            ErrorInfo.ep = 0;
            if (first) StartChecks(loader, type, code);
            return new ProviderLicense(this, code);
        }

        /// <summary>
        /// Starts, once per process, what a valid licence runs beside the program: the timer that refreshes the
        /// machine code, each enforcement task the options enable (all counting into one
        /// LicenseSettings, whose IntervalSeconds is the number of tasks, the threshold of a team
        /// licence), and the online activation and floating-licence renewal checks.
        /// </summary>
        private static void StartChecks(LicenseKeyLoader loader, Type type, string code)
        {
            ValidationTimerGuard.ValidationTimer = new Timer(ValidationTimerGuard.OnTimerTick, null, 1000, 1000);
            LicenseData usage = new LicenseData();
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MessagePlaceholders.ProductNameKey + code + AppHelper.bmr(612)))
                    usage.DecryptPayload((string)key.GetValue(AppHelper.bmr(1920)), KeyMaterial, KeyBuffer);
            }
            catch
            {
            }
            LicenseSettings settings = new LicenseSettings();
            int minute = 60000;
            if (loader.AllowCopy)
            {
                ExpiryCheckTask2 task = ExpiryCheckTask2.instance = new ExpiryCheckTask2(loader, usage, type, KeyMaterial, KeyBuffer) { state = settings };
                task.timer = new Timer(task.CheckExpiration, null, 1000, minute);
                settings.IntervalSeconds++;
            }
            if (loader.IsRestricted)
            {
                UsageCountTask task = UsageCountTask.instance = new UsageCountTask(loader, usage, type, KeyMaterial, KeyBuffer) { state = settings };
                task.timer = new Timer(task.CheckUsageCount, null, 1000, minute);
                settings.IntervalSeconds++;
            }
            if (loader.AllowUpdate)
            {
                LicenseHolder task = LicenseHolder.instance = new LicenseHolder(loader, usage, type, KeyMaterial, KeyBuffer) { State = settings };
                task.ExpiryTimer = new Timer(task.CheckUsage, null, 1000, Timeout.Infinite);
                settings.IntervalSeconds++;
            }
            if (loader.AllowSave)
            {
                ExpiryCheckTask task = ExpiryCheckTask.Instance = new ExpiryCheckTask(loader, type.Assembly) { Settings = settings };
                task.CheckTimer = new Timer(task.OnCheckTick, null, loader.BuildNumber * minute, Timeout.Infinite);
                settings.IntervalSeconds++;
            }
            byte[] payload = System.Text.Encoding.Unicode.GetBytes(code);
            int intervalSeconds = loader.CacheDays * 86400;
            if (loader.CheckOnStartup)
            {
                ActivationChecker checker = ActivationChecker.Instance = new ActivationChecker(usage.Serial, payload, Guid.NewGuid(), intervalSeconds, loader.ProductUrl, loader.RetryDelay, loader);
                checker.CheckTimer = new Timer(checker.CheckActivation, null, 1000, loader.RetryDelay * minute);
            }
            if (loader.EnableNetworkCheck)
            {
                // No factory yet: the first request builds it from TcpBinding and EndpointUrl.
                ChannelRegistry registry = new ChannelRegistry(usage.Serial, payload, Guid.NewGuid(), intervalSeconds, code, loader.RetryDelay, loader, null, null) { TcpBinding = new NetTcpBinding(SecurityMode.None), EndpointUrl = loader.DownloadUrl };
                ChannelRegistry.Register(registry.InstanceId, registry);
                registry.RenewalTimer = new Timer(registry.SendRequest, null, 1000, loader.RetryDelay * minute);
            }
        }

        /// <summary>
        /// A value in [minValue, maxValue] from this provider's generator.
        /// </summary>
        internal int brb(int minValue, int maxValue)
        {
            return minValue + NextRandomBelow(maxValue - minValue + 1);
        }

        internal static bool CompareBytes(byte[] first, byte[] second, int firstOffset, int secondOffset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (first[firstOffset + i] != second[secondOffset + i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The floating-licence server's contract: one signed request/reply exchange.
        /// </summary>
        [ServiceContract]
        internal interface ILicenseService
        {
            [OperationContract]
            byte[] EIGwTGOrLkVIf0FnPhJw9iR(byte[] request);
        }

        internal delegate void DGDCLOJCINPOKMFPCPOMDNNFOBGNCHFNLIFO(object sender, ActivateCompletedEventArgs e);

        /// <summary>
        /// The head of the adapter record GetAdaptersInfo fills, up to the hardware address.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct PhysicalAddressBlock
        {
            internal IntPtr Next;
            internal uint ComboIndex;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            internal string AdapterName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
            internal string Description;
            internal uint LHKIJCNPOAEENJICDLCJNELHCBHBJFGHBAKO;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            internal byte[] JPPLCGIAKGMHHGBEHBOILLPLEKFFCHMOJDFN;
        }

        /// <summary>
        /// A non-negative big integer over 32-bit words, least significant first; the arithmetic
        /// is System.Numerics.BigInteger's.
        /// </summary>
        internal partial class RsaKeyComponent
        {
            internal class RandomGenerator
            {
            }

            /// <summary>
            /// From big-endian bytes, as RSA key parts and signatures come.
            /// </summary>
            public RsaKeyComponent(byte[] data)
            {
                words = new uint[Math.Max(1, (data.Length + 3) / 4)];
                for (int i = 0; i < data.Length; i++)
                    words[i / 4] |= (uint)data[data.Length - 1 - i] << (8 * (i % 4));
                wordCount = (uint)words.Length;
                while (wordCount > 1 && words[wordCount - 1] == 0) wordCount--;
            }

            private RsaKeyComponent(BigInteger value) : this(ToBigEndian(value))
            {
            }

            /// <summary>
            /// Big-endian bytes without leading zeros.
            /// </summary>
            public byte[] GetBytes()
            {
                return ToBigEndian(ToBigInteger());
            }

            public RsaKeyComponent ModPow(RsaKeyComponent exponent, RsaKeyComponent modulus)
            {
                return new RsaKeyComponent(BigInteger.ModPow(ToBigInteger(), exponent.ToBigInteger(), modulus.ToBigInteger()));
            }

            public static bool operator >=(RsaKeyComponent left, RsaKeyComponent right)
            {
                return left.ToBigInteger() >= right.ToBigInteger();
            }

            public static bool operator <=(RsaKeyComponent left, RsaKeyComponent right)
            {
                return left.ToBigInteger() <= right.ToBigInteger();
            }

            private BigInteger ToBigInteger()
            {
                byte[] littleEndian = new byte[wordCount * 4 + 1];
                for (int i = 0; i < wordCount; i++)
                    BitConverter.GetBytes(words[i]).CopyTo(littleEndian, i * 4);
                return new BigInteger(littleEndian);
            }

            private static byte[] ToBigEndian(BigInteger value)
            {
                byte[] bytes = value.ToByteArray();
                int length = bytes.Length;
                while (length > 0 && bytes[length - 1] == 0) length--;
                byte[] result = new byte[length];
                for (int i = 0; i < length; i++)
                    result[i] = bytes[length - 1 - i];
                return result;
            }
        }
    }

    /// <summary>
    /// Resolves the metadata tokens of the build this code came from. Those tokens cannot be
    /// resolved here, so each gives a type of this assembly.
    /// </summary>
    internal static class EntityTypeHandles
    {
        internal static RuntimeTypeHandle e53w34m968awCm9P85taUZe(int token)
        {
            return typeof(EncryptedLicenseProvider).TypeHandle;
        }
    }
}
