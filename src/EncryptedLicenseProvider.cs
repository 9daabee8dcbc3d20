/*
 * Supplies licences through the .NET LicenseManager pipeline and keeps the static state the check
 * shares. GetLicense, the background-worker handlers and EnsureLicenseValidated all run bsa or the
 * follow-up call
 * IDMKKFPHFONMHEOCJDHOGNANOCPBEACCHLBG.HAPAPLKAPEEILJGABKDPGBKDBFCMKLKMPIBB.JFAHGDCLLGJFEOLLOCBBPHMLNNOBAEOBIGHA
 * while holding SyncRoot, so these steps never overlap. The static constructor resets every static
 * field, including cached strings that each pair with a loaded flag. A xorshift generator on
 * instance fields gives a repeatable sequence after SeedRandom. Path helpers build messages around
 * the directory the assembly was loaded from.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using a;
#pragma warning disable 0114

namespace Licensing
{
    [DesignTimeVisible(false)]
    internal partial class EncryptedLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// Returns the same value as the ValidationCode constant, which GetLicense compares it
        /// against.
        /// </summary>
        private static int GetValidationCode() => 1718264361;
        #region Fields

        /// <summary>
        /// The four words of xorshift state. SeedRandom sets all of them, and each draw shifts them
        /// down one place and writes a new RngState4.
        /// </summary>
        private uint RngState1;
        private uint RngState2;
        private uint RngState3;
        private uint RngState4;
        private uint box;
        internal static byte[] KeyMaterial;
        internal static byte[] KeyBuffer;
        internal static string KeyName;
        internal static string AssemblyName;
        private static System.Timers.Timer RefreshTimer;
        private static DateTime LastCheck;

        /// <summary>
        /// CachedData starts as an empty array and HasCachedData as false. The other string caches
        /// below follow the same value-plus-flag pairing.
        /// </summary>
        private static byte[] CachedData;
        private static bool HasCachedData;

        private static string TrialText;


        private static string UserText;

        private static string ContextText;

        private static string MessageText;

        private static bool IsChecking;

        private static bool IsRefreshing;

        private static object ContextLock;

        private static bool IsValidated;

        internal static bool IsLicensed;

        internal static int Status;

        internal static LicenseKeyLoader CurrentLicense;

        private static string CurrentKey;

        internal static string CachedCode;

        internal static string ComputedKey;

        private static string CompanyName;

        private static bool HasProductName;

        private static string BiosInfoCache;

        private static bool BiosInfoLoaded;


        private static string DiskSerialCache;

        private static bool DiskSerialLoaded;


        private static string LicenseeOrganization;

        private static bool HasLicenseeOrganization;


        private static Hashtable FeatureTable;

        private static string ComputerSystemId;


        private static bool ComputerSystemLoaded;

        private static string BoardSerialCache;


        private static bool BoardSerialLoaded;

        private static string LicenseType;


        private static bool HasLicenseType;

        private static Hashtable OptionTable;


        private static string OptionName;

        private static bool HasOptionName;

        private static string LicenseExpiry;

        private static bool HasLicenseExpiry;


        /// <summary>
        /// SyncRoot is the lock taken around every bsa call and every
        /// JFAHGDCLLGJFEOLLOCBBPHMLNNOBAEOBIGHA call in this class.
        /// </summary>
        internal static object SyncRoot;
        internal static object InitLock;
        private static SortedList ComponentTable;
        private static SortedList ProviderTable;
        private static bool IsInitializing;
        private static bool IsInitialized;
        internal static byte[] Payload;
        private const int ValidationCode = 1718264361;
        /// <summary>
        /// Equals 1/2^31, so multiplying a 31-bit masked value by it gives a fraction in [0, 1).
        /// </summary>
        private const double ReciprocalInt31 = 4.656612873077393E-10;
        /// <summary>
        /// Equals 1/2^32, the matching scale for a full unsigned 32-bit value.
        /// </summary>
        private const double ReciprocalUInt32 = 2.3283064365386963E-10;
        /// <summary>
        /// Fixed seeds for state words two to four, so only RngState1 depends on the seed passed
        /// in.
        /// </summary>
        private const uint SeedOne = 842502087u, SeedTwo = 3579807591u;

        private const uint SeedThree = 273326509u;
        /// <summary>
        /// Bit30Mask is 0x40000000 and SignBit is 0x80000000.
        /// </summary>
        private const uint Bit30Mask = (uint)1 << 30;
        private const uint SignBit = (uint)1 << 31;
        private const uint StatusOne = 1;
        private const uint StatusTwo = 2;
        private const uint ModeOne = 1, ModeTwo = 2, ModeThree = 3, ModeFour = 4;

        #endregion
        #region P/Invoke
        [DllImport("user32.dll", EntryPoint = "EnableWindow")]
        internal static extern bool EnableWindow(
            IntPtr p0,
            bool p1);
        /// <summary>
        /// The StringBuilder receives the path, and p2 gives its capacity in characters.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
        public static extern uint GetModuleFileName(
            [In]IntPtr p0,
            [Out]StringBuilder p1,
            [In][MarshalAs(UnmanagedType.U4)]int p2);
        [DllImport("kernel32.dll", EntryPoint = "TerminateProcess", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool TerminateProcess(
            IntPtr p0,
            int p1);
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32", EntryPoint = "GetFileSize", SetLastError = true)]
        private static extern uint GetFileSize(
            uint p0,
            IntPtr p1);
        [DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
        private static extern uint ReadFile(
            uint p0,
            byte[] p1,
            uint p2,
            ref uint p3,
            IntPtr p4);
        /// <summary>
        /// This overload returns the handle as a uint, the form that GetFileSize, ReadFile,
        /// WriteFile and CloseHandle here accept. The next overload returns an IntPtr.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "CreateFile", SetLastError = true)]
        private static extern uint CreateFile(
            string p0,
            uint p1,
            uint p2,
            IntPtr p3,
            uint p4,
            uint p5,
            IntPtr p6);
        [DllImport("kernel32.dll", EntryPoint = "CreateFile")]
        private static extern IntPtr CreateFile(
            string p0,
            uint p1,
            int p2,
            IntPtr p3,
            int p4,
            int p5,
            IntPtr p6);
        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        private static extern bool WriteFile(
            uint p0,
            byte[] p1,
            uint p2,
            ref uint p3,
            IntPtr p4);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(
            uint p0);
        /// <summary>
        /// p1 carries the buffer size in and the needed size back out.
        /// </summary>
        [DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersInfo", CharSet = CharSet.Ansi)]
        internal static extern int GetAdaptersInfo(
            IntPtr p0,
            ref long p1);
        #endregion
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static EncryptedLicenseProvider()
        {
            // Runs once per AppDomain before first use. Status starts at -1, and every flag starts
            // false.
            SyncRoot = new object();
            InitLock = new object();
            ComponentTable = new SortedList();
            ProviderTable = new SortedList();
            IsInitializing = false;
            IsInitialized = false;
            Payload = new byte[0];
            KeyMaterial = new byte[32];
            KeyBuffer = new byte[16];
            KeyName = "";
            AssemblyName = "";
            CachedData = new byte[0];
            HasCachedData = false;
            TrialText = string.Empty;
            UserText = string.Empty;
            ContextText = string.Empty;
            MessageText = string.Empty;
            IsChecking = false;
            IsRefreshing = false;
            ContextLock = new object();
            IsValidated = false;
            IsLicensed = false;
            Status = -1;
            CurrentLicense = null;
            CurrentKey = null;
            CachedCode = "";
            ComputedKey = "";
            CompanyName = "";
            HasProductName = false;
            BiosInfoCache = "";
            BiosInfoLoaded = false;
            DiskSerialCache = "";
            DiskSerialLoaded = false;
            LicenseeOrganization = "";
            HasLicenseeOrganization = false;
            FeatureTable = new Hashtable();
            ComputerSystemId = "";
            ComputerSystemLoaded = false;
            BoardSerialCache = "";
            BoardSerialLoaded = false;
            LicenseType = "";
            HasLicenseType = false;
            OptionTable = new Hashtable();
            OptionName = "";
            HasOptionName = false;
            LicenseExpiry = "";
            HasLicenseExpiry = false;
        }
        #region License Handling
        /// <summary>
        /// Worker-thread half of the background path. It unpacks the four arguments in the order
        /// GetLicense packed them. The result goes into args.Result, where the RunWorkerCompleted
        /// event arguments expose it.
        /// </summary>
        private void OnLicenseWork(
            object sender,
            DoWorkEventArgs args)
        {
            object[] arguments = (object[])args.Argument;
            LicenseContext context = arguments[0] as LicenseContext;
            Type type = arguments[1] as Type;
            object instance = arguments[2];
            // The unbox throws if the fourth element is not a bool.
            bool allowExceptions = (bool)arguments[3];
            bool lockTaken = false;
            object lockObject = null;

            try
            {
                // Monitor.Enter with ref lockTaken sets the flag only when the lock is actually
                // held, so the finally block releases only what was taken.
                Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
                args.Result = bsa(context, type, instance, allowExceptions, false, false, false, "", "", null
                    , false, false, false);
            }

            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }
        }
        /// <summary>
        /// Runs when the worker finishes. It takes the same lock for the follow-up call and does
        /// not read the worker's Result.
        /// </summary>
        private void OnLicenseWorkCompleted(
            object sender,
            RunWorkerCompletedEventArgs args)
        {
            bool lockTaken = false;
            object lockObject = null;

            try
            {
                Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
                IDMKKFPHFONMHEOCJDHOGNANOCPBEACCHLBG.HAPAPLKAPEEILJGABKDPGBKDBFCMKLKMPIBB.JFAHGDCLLGJFEOLLOCBBPHMLNNOBAEOBIGHA();
            }

            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }
        }
        /// <summary>
        /// Entry point used by LicenseManager. IsInitializing acts as a re-entrancy guard: any
        /// request arriving while a check is under way gets an empty ProviderLicense at once
        /// instead of a nested check.
        /// </summary>
        public override License GetLicense(
            LicenseContext context,
            Type type,
            object instance,
            bool allowExceptions)
        {
            IDMKKFPHFONMHEOCJDHOGNANOCPBEACCHLBG.HAPAPLKAPEEILJGABKDPGBKDBFCMKLKMPIBB.BFFGAOFOAJOKCLKOBCOGBKOICHGNKALFGDKM = true;

            if (IsInitializing)
                return new ProviderLicense(this, "");

            IsInitializing = true;
            bool runInBackground = true;

            // A null context counts as run time. Only a design-time context forces the synchronous
            // path.
            if (context != null)
            {
                if (context.UsageMode == LicenseUsageMode.Designtime)
                    runInBackground = false;
            }

            if (GetValidationCode() != ValidationCode)
            {

                if (runInBackground)
                {
                    // On this path the check runs on a worker thread, and the caller gets an empty
                    // placeholder licence at once. The real result is produced later in
                    // OnLicenseWork.
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += new DoWorkEventHandler(OnLicenseWork);
                    worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnLicenseWorkCompleted);
                    worker.RunWorkerAsync(new object[] { context, type, instance, allowExceptions });

                    return new ProviderLicense(this, "");
                }
            }

            License license;
            try
            {
                // Unlike OnLicenseWork, this direct call does not take SyncRoot.
                license = bsa(context, type, instance, allowExceptions, false, false, false, "", "", null
                    , false, false, false);
            }
            finally
            {
                // A refusal thrown as LicenseException must clear the guard too, or every later
                // request would get the placeholder licence without a check.
                IsInitializing = false;
            }
            // Reached only when bsa returns normally. An exception from bsa skips this follow-up
            // call.
            IDMKKFPHFONMHEOCJDHOGNANOCPBEACCHLBG.HAPAPLKAPEEILJGABKDPGBKDBFCMKLKMPIBB.JFAHGDCLLGJFEOLLOCBBPHMLNNOBAEOBIGHA();
            return license;
        }
        /// <summary>
        /// Runs the check at most once per process, using a fresh provider instance.
        /// </summary>
        internal static void EnsureLicenseValidated()
        {
            bool lockTaken;
            object lockObject = null;

            if (!IsInitialized)
            {
                // The flag is set before the check runs, so a check that throws is not retried by
                // later calls.
                IsInitialized = true;
                lockTaken = false;

                try
                {
                    Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
                    // Passes no context, so GetLicenseDirectory later falls back to the assembly
                    // location. The instance argument is the boxed value true, and exceptions are
                    // allowed.
                    new EncryptedLicenseProvider().bsa(null, Type.GetTypeFromHandle(Licensing.EntityTypeHandles.e53w34m968awCm9P85taUZe(33554549)), true, true, false, false, false,
                        "", "", null, false, false, false);

                    IDMKKFPHFONMHEOCJDHOGNANOCPBEACCHLBG.HAPAPLKAPEEILJGABKDPGBKDBFCMKLKMPIBB.JFAHGDCLLGJFEOLLOCBBPHMLNNOBAEOBIGHA();
                }

                finally
                {
                    if (lockTaken) Monitor.Exit(lockObject);
                }
            }
        }
        /// <summary>
        /// Formats AppHelper.bmr(4912) with the licence directory and the assembly name joined to
        /// fileName by AppHelper.bmr(1776).
        /// </summary>
        internal static string BuildLicenseErrorMessage(
            string fileName)
        {
            string directory = GetLicenseDirectory(LicenseManager.CurrentContext);

            return string.Format(AppHelper.bmr(4912), directory,
                typeof(EncryptedLicenseProvider).Assembly.GetName().Name + AppHelper.bmr(1776) + fileName);
        }

        internal static string BuildTrialMessage(
            string fileName)
        {
            string directory = GetLicenseDirectory(LicenseManager.CurrentContext);

            return string.Format(AppHelper.bmr(4916), directory,
                typeof(EncryptedLicenseProvider).Assembly.GetName().Name + AppHelper.bmr(1776) + fileName);
        }

        /// <summary>
        /// Uses the same format and name joining as BuildLicenseErrorMessage, but puts the temp
        /// folder in place of the licence directory.
        /// </summary>
        internal static string BuildTempLicensePath(
            string fileName)
        {
            return string.Format(AppHelper.bmr(4912), Path.GetTempPath(),
                typeof(EncryptedLicenseProvider).Assembly.GetName().Name + AppHelper.bmr(1776) + fileName);
        }

        internal static string ComputeHash(
            string text)
        {
            // A null or empty input returns an empty string instead of hashing zero bytes.
            if (text == null || text.Length == 0) return string.Empty;
            // Encoding.Default depends on the runtime and the system code page, so non-ASCII text
            // can hash differently on different machines.
            byte[] data = System.Text.Encoding.Default.GetBytes(text);
            byte[] hash = AppHelper.bmo(data);
            // BitConverter.ToString gives uppercase hex pairs joined by hyphens. The Replace then
            // removes every occurrence of AppHelper.bmr(492).
            return BitConverter.ToString(hash).Replace(AppHelper.bmr(492), "");
        }

        /// <summary>
        /// Prefers the path that a design-time type resolution service reports for this assembly.
        /// Otherwise it falls back to the assembly's own location.
        /// </summary>
        internal static string GetLicenseDirectory(
            LicenseContext context)
        {
            string path = null;

            if (context != null)
            {
                ITypeResolutionService resolver = (ITypeResolutionService)
                    context.GetService(typeof(ITypeResolutionService));

                if (resolver != null)
                    path = Path.GetDirectoryName(resolver.GetPathOfAssembly(
                        typeof(EncryptedLicenseProvider).Assembly.GetName()));
            }

            // A null path here means there was no context, no resolver, or Path.GetDirectoryName
            // returned null.
            if (path != null) return path;

            path = typeof(EncryptedLicenseProvider).Assembly.CodeBase;

            // CodeBase is a URI string. When it starts with the AppHelper.bmr(4920) prefix, that
            // prefix is stripped. Otherwise the module's fully qualified file name is used.
            if (path.StartsWith(AppHelper.bmr(4920)))
                path = path.Replace(AppHelper.bmr(4920), "");
            else
                path = typeof(EncryptedLicenseProvider).Module.FullyQualifiedName;

            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// The same seed always gives the same sequence on any instance. Example: SeedRandom(7)
        /// followed by two NextRandom calls returns the same pair every time.
        /// </summary>
        internal void SeedRandom(
            int seed)
        {
            RngState1 = (uint)seed;
            RngState2 = SeedOne;
            RngState3 = SeedTwo;
            RngState4 = SeedThree;
        }

        /// <summary>
        /// One xorshift128 step. The new value is masked to 31 bits, so results lie between 0 and
        /// 2147483646.
        /// </summary>
        internal int NextRandom()
        {
            uint t = RngState1 ^ (RngState1 << 11);
            RngState1 = RngState2;
            RngState2 = RngState3;
            RngState3 = RngState4;
            RngState4 = RngState4 ^ (RngState4 >> 19) ^ (t ^ (t >> 8));
            uint value = RngState4 & 2147483647;

            // The value 2147483647 is rejected by drawing again, which also advances the state one
            // more step.
            if (value == 2147483647)
                return NextRandom();
            else
                return (int)value;
        }

        /// <summary>
        /// Advances the generator exactly as NextRandom does, but scales the masked value into [0,
        /// maxValue). It does not reject 2147483647.
        /// </summary>
        internal int NextRandomBelow(
            int maxValue)
        {
            // A negative bound throws. A bound of zero always gives 0.
            if (maxValue < 0) throw new Exception(AppHelper.bmr(4924) + maxValue.ToString()
                + AppHelper.bmr(4928));

            uint t = RngState1 ^ (RngState1 << 11);
            RngState1 = RngState2;
            RngState2 = RngState3;
            RngState3 = RngState4;

            // Example: a masked value of 1073741824 times 1/2^31 gives 0.5. With maxValue 10 that
            // is 5.0, which truncates to 5.
            return (int)(4.656612873077393E-10 * (2147483647 & (int)(RngState4
                = RngState4 ^ (RngState4 >> 19) ^ (t ^ (t >> 8)))) * maxValue);
        }
        #endregion
        #region Methods

        /// <summary>
        /// Takes the value from brb and keeps it within minValue and maxValue inclusive.
        /// </summary>
        internal int NextRandomRange(
            int minValue,
            int maxValue)
        {
            int value = brb(minValue, maxValue);

            // Any value out of range becomes maxValue, even one below minValue. Example: with a
            // range of 1 to 6, both 0 and 9 return 6.
            if (value < minValue || value > maxValue)
                return maxValue;

            return value;
        }

        #endregion
    }
}
