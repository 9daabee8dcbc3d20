using System.Runtime;
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Text;
using System.Management;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Xml;
using System.Runtime.Versioning;
using System.Timers;
using Timer = System.Threading.Timer;
using System.Threading;
using a;

namespace Licensing {
    internal partial class EncryptedLicenseProvider : LicenseProvider {
        internal partial class ActivationChecker {
            internal static ActivationChecker Instance;
            internal Timer CheckTimer;
            ulong productKey;
            byte[] payload;
            int checkIntervalSeconds;
            string cipherKey;
            DateTime createdAt;
            Guid installId;
            int retryCount;
            LicenseKeyLoader context;
            internal static void ApplyLicense(LicenseKeyLoader license) {
                if (license.IsMessageEnabled) {
                    string message = license.ContactUrl;
                    if (license.ShowSplash) {
                        if (IsLicensed) ReminderTask.reminderTimer = new Timer(new ReminderTask().OnReminderTick, null, Status, 30000);
                        try {
                            EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                        } catch { }
                    }
                    EncryptedLicenseProvider.ShowMessage(message);
                }
                if (license.ShowSplash) { try { TerminateProcess(GetCurrentProcess(), 1); } catch { } }
            }
            public ActivationChecker(ulong productKey, byte[] payload, Guid installId, int checkIntervalSeconds, string cipherKey, int retryCount, LicenseKeyLoader context) {
                this.productKey = productKey;
                this.payload = payload; this.installId = installId; this.checkIntervalSeconds = checkIntervalSeconds; this.cipherKey = cipherKey;
                this.retryCount = retryCount; this.context = context; createdAt = DateTime.Now;
            }
            public void StopTimer() {
                if (CheckTimer != null) {
                    try { CheckTimer.Change(-1, -1); CheckTimer.Dispose(); CheckTimer = null; } catch { }
                }
                Instance = null;
            }
        }
        internal partial class LicenseKeyLoader {
            internal bool TryLoad(byte[] data) {
                try {
                    MemoryStream stream = new MemoryStream(data); BinaryReader reader = new BinaryReader(stream); stream.Position = 0;
                    byte[] header = reader.ReadBytes(reader.ReadInt32()); byte[] body = reader.ReadBytes((int)(stream.Length - 4 - header.Length)); reader.Close();
                    string text = Encoding.Unicode.GetString(body, 0, body.Length);
                    Entries.Clear(); Blacklist.Clear(); string[] parts = text.Split('|'); for (int i = 0; i < parts.Length / 2; i++) {
                        string key = parts[i * 2];
                        if (key != null) {
                            if ((ea.bzv ?? (ea.bzv = new Dictionary<string, int>(72, StringComparer.Ordinal) { { AppHelper.bmr(5348), 0 }, { AppHelper.bmr(5352), 1 }, { AppHelper.bmr(5356), 2 }, { AppHelper.bmr(5360), 3 }, { AppHelper.bmr(5364), 4 }, { AppHelper.bmr(5368), 5 }, { AppHelper.bmr(5372), 6 }, { AppHelper.bmr(5376), 7 }, { AppHelper.bmr(5380), 8 }, { AppHelper.bmr(5384), 9 }, { AppHelper.bmr(5388), 10 }, { AppHelper.bmr(5392), 11 }, { AppHelper.bmr(5396), 12 }, { AppHelper.bmr(5400), 13 }, { AppHelper.bmr(5404), 14 }, { AppHelper.bmr(5408), 15 }, { AppHelper.bmr(5412), 16 }, { AppHelper.bmr(5416), 17 }, { AppHelper.bmr(5420), 18 }, { AppHelper.bmr(5424), 19 }, { AppHelper.bmr(5428), 20 }, { AppHelper.bmr(5432), 21 }, { AppHelper.bmr(5436), 22 }, { AppHelper.bmr(5440), 23 }, { AppHelper.bmr(5444), 24 }, { AppHelper.bmr(5448), 25 }, { AppHelper.bmr(5452), 26 }, { AppHelper.bmr(5456), 27 }, { AppHelper.bmr(5460), 28 }, { AppHelper.bmr(5464), 29 }, { AppHelper.bmr(5468), 30 }, { AppHelper.bmr(5472), 31 }, { AppHelper.bmr(5476), 32 }, { AppHelper.bmr(5480), 33 }, { AppHelper.bmr(5484), 34 }, { AppHelper.bmr(5488), 35 }, { AppHelper.bmr(5492), 36 }, { AppHelper.bmr(5496), 37 }, { AppHelper.bmr(5500), 38 }, { AppHelper.bmr(5504), 39 }, { AppHelper.bmr(5508), 40 }, { AppHelper.bmr(5512), 41 }, { AppHelper.bmr(5516), 42 }, { AppHelper.bmr(5520), 43 }, { AppHelper.bmr(5524), 44 }, { AppHelper.bmr(5528), 45 }, { AppHelper.bmr(5532), 46 }, { AppHelper.bmr(5536), 47 }, { AppHelper.bmr(5540), 48 }, { AppHelper.bmr(5544), 49 }, { AppHelper.bmr(5548), 50 }, { AppHelper.bmr(5552), 51 }, { AppHelper.bmr(5556), 52 }, { AppHelper.bmr(5560), 53 }, { AppHelper.bmr(5564), 54 }, { AppHelper.bmr(5568), 55 }, { AppHelper.bmr(5572), 56 }, { AppHelper.bmr(5576), 57 }, { AppHelper.bmr(5580), 58 }, { AppHelper.bmr(5584), 59 }, { AppHelper.bmr(5588), 60 }, { AppHelper.bmr(5592), 61 }, { AppHelper.bmr(5596), 62 }, { AppHelper.bmr(5600), 63 }, { AppHelper.bmr(5604), 64 }, { AppHelper.bmr(5608), 65 }, { AppHelper.bmr(5612), 66 }, { AppHelper.bmr(5616), 67 }, { AppHelper.bmr(5620), 68 }, { AppHelper.bmr(5624), 69 }, { AppHelper.bmr(5628), 70 }, { AppHelper.bmr(5632), 71 }, })).TryGetValue(key, out int index)) {
                                switch (index) {
                                case 0:
                                    AllowOffline = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 1:
                                    CheckOnStartup = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 2:
                                    ProductName = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 3:
                                    Footer = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 4:
                                    IsOfflineAllowed = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 5:
                                    IsEnabled = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 6:
                                    IsServerBased = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 7:
                                    IsTrialAllowed = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 8:
                                    AllowTrial = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 9:
                                    AutoRenew = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 10:
                                    EnableLogging = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 11:
                                    AutoStart = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 12:
                                    IsTelemetryEnabled = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 13:
                                    IsUnlimitedUsers = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 14:
                                    IsSupportIncluded = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 15:
                                    CustomerName = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 16:
                                    EnableNetworkCheck = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 17:
                                    IsTrialConverted = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 18:
                                    AllowExport = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 19:
                                    AllowPrint = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 20:
                                    Caption = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 21:
                                    AllowEdit = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 22:
                                    TrialDays = ParseInt(parts[i * 2 + 1]);
                                    break;
                                case 23:
                                    LicenseKey2 = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 24:
                                    DaysRemaining = ParseInt(parts[i * 2 + 1]);
                                    break;
                                case 25:
                                    GracePeriodDays = ParseInt(parts[i * 2 + 1]);
                                    break;
                                case 26:
                                    IsLocked = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 27:
                                    IsRestricted = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 28:
                                    ProjectCount = ParseInt(parts[i * 2 + 1]);
                                    break;
                                case 29:
                                    AllowCopy = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 30:
                                    IssuedOn = ParseDate(parts[i * 2 + 1]);
                                    break;
                                case 31:
                                    AllowSave = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 32:
                                    BuildNumber = ParseInt(parts[i * 2 + 1]);
                                    break;
                                case 33:
                                    AllowShare = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 34:
                                    RetryDelay = ParseInt(parts[i * 2 + 1]);
                                    break;
                                case 35:
                                    AllowUpdate = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 36:
                                    ReleaseNumber = ParseInt(parts[i * 2 + 1]);
                                    break;
                                case 37:
                                    AllowSupport = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 38:
                                    MinVersion = ParseInt(parts[i * 2 + 1]);
                                    break;
                                case 39:
                                    AllowImport = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 40:
                                    IsTeamLicense = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 41:
                                    IsAcademic = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 42:
                                    IsNonProfit = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 43:
                                    ShowSplash = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 44:
                                    IsOemBundle = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 45:
                                    IsVolume = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 46:
                                    IsMultiMachine = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 47:
                                    IsPortable = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 48:
                                    IsCloudSynced = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 49:
                                    IsPrepaid = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 50:
                                    IsGovernment = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 51:
                                    AllowReset = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 52:
                                    IsEducationDiscount = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 53:
                                    IsForceCheck = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 54:
                                    IsMessageEnabled = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 55:
                                    IsHardwareBound = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 56:
                                    BuyUrl = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 57:
                                    Company = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 58:
                                    Region = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 59:
                                    Distributor = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 60:
                                    ProductUrl = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 61:
                                    ForumUrl = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 62:
                                    Address = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 63:
                                    PostalCode = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 64:
                                    ContactUrl = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 65:
                                    DownloadUrl = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 66:
                                    ContactPhone = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 67:
                                    IsSerialized = ParseBool(parts[i * 2 + 1]);
                                    break;
                                case 68:
                                    CacheDays = ParseInt(parts[i * 2 + 1]);
                                    break;
                                case 69:
                                    ActivationCode = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 70:
                                    Checksum = ParseString(parts[i * 2 + 1]);
                                    break;
                                case 71:
                                    { string[] pairs = ParseString(parts[i * 2 + 1]).Split('|'); for (int j = 0; j < pairs.Length / 2; j++) Blacklist.Add(pairs[j * 2].Replace(AppHelper.bmr(5636), AppHelper.bmr(2372)), pairs[j * 2 + 1].Replace(AppHelper.bmr(5636), AppHelper.bmr(2372))); break; }
                                }
                            }
                        }
                    }
                    if (IsRestricted | AllowCopy | AllowSave | AllowShare | AllowUpdate | AllowSupport) AllowImport = false;
                } catch { return false; } return true;
            }
            internal bool ParseBool(string value) {
                if (value == AppHelper.bmr(1920)) return true; return false;
            }
            internal Int32 ParseInt(string value) {
                return Convert.ToInt32(value);
            }
            internal string ParseString(string value) {
                if (value.Length != 0) { byte[] bytes = Convert.FromBase64String(value); return Encoding.Unicode.GetString(bytes, 0, bytes.Length).Trim(); } return "";
            }
            internal DateTime ParseDate(string value) {
                return new DateTime(Convert.ToInt32(value.Substring(0, 4)), Convert.ToInt32(value.Substring(4, 2)), Convert.ToInt32(value.Substring(6, 2)));
            }
            internal static bool AlwaysTrue() => true;
            internal static bool AlwaysFalse() => false;
        }
        internal class ActivationClient {
            private object client;
            public ActivationClient(string url) {
                client = new ActivationWebService(url);
            }
            public byte[] Activate2(byte[] license) {
                return ((ActivationWebService)client).Activate(license);
            }
        }

        [WebServiceBinding(Name = "ActivationServiceSoap", Namespace = "http://tempuri.org/")]
        [DesignerCategory("code")]
        [GeneratedCode("wsdl", "2.0.50727.42")]
        [DebuggerStepThrough]
        internal class ActivationWebService : SoapHttpClientProtocol {
            private SendOrPostCallback onActivateCompleted;
            private DGDCLOJCINPOKMFPCPOMDNNFOBGNCHFNLIFO activateCompletedHandler;
            public ActivationWebService(string url) {
                Url = url;
            }
            public event DGDCLOJCINPOKMFPCPOMDNNFOBGNCHFNLIFO ActivateCompleted {
                add {
                    DGDCLOJCINPOKMFPCPOMDNNFOBGNCHFNLIFO original;
                    DGDCLOJCINPOKMFPCPOMDNNFOBGNCHFNLIFO current = this.activateCompletedHandler;
                    do {
                        original = current;
                        DGDCLOJCINPOKMFPCPOMDNNFOBGNCHFNLIFO updated = (DGDCLOJCINPOKMFPCPOMDNNFOBGNCHFNLIFO)Delegate.Combine(original, value);
                        current = Interlocked.CompareExchange<DGDCLOJCINPOKMFPCPOMDNNFOBGNCHFNLIFO>(ref this.activateCompletedHandler, updated, original);
                    } while (current != original);
                }
                remove {
                    DGDCLOJCINPOKMFPCPOMDNNFOBGNCHFNLIFO original;
                    DGDCLOJCINPOKMFPCPOMDNNFOBGNCHFNLIFO current = this.activateCompletedHandler;
                    do {
                        original = current;
                        DGDCLOJCINPOKMFPCPOMDNNFOBGNCHFNLIFO updated = (DGDCLOJCINPOKMFPCPOMDNNFOBGNCHFNLIFO)Delegate.Remove(original, value);
                        current = Interlocked.CompareExchange<DGDCLOJCINPOKMFPCPOMDNNFOBGNCHFNLIFO>(ref this.activateCompletedHandler, updated, original);
                    } while (current != original);
                }
            }
            [SoapDocumentMethod("http://tempuri.org/Activate", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            [return: XmlElement(DataType = "base64Binary")]
            public byte[] Activate([XmlElement(DataType = "base64Binary")] byte[] license) {
                return (byte[])Invoke(AppHelper.bmr(5640), new object[] { license })[0];
            }
            public IAsyncResult BeginActivate(byte[] license, AsyncCallback callback, object asyncState) {
                return BeginInvoke(AppHelper.bmr(5640), new object[] { license }, callback, asyncState);
            }
            public byte[] EndActivate(IAsyncResult asyncResult) {
                return (byte[])EndInvoke(asyncResult)[0];
            }
            public void ActivateAsync(byte[] license) {
                ActivateAsync(license, null);
            }
            public void ActivateAsync(byte[] license, object userState) {
                if ((object)onActivateCompleted == null) { onActivateCompleted = new SendOrPostCallback(OnActivateOperationCompleted); }
                InvokeAsync(AppHelper.bmr(5640), new object[] { license }, onActivateCompleted, userState);
            }
            private void OnActivateOperationCompleted(object arg) {
                if ((object)activateCompletedHandler != null) {
                    InvokeCompletedEventArgs invokeCompletedEventArgs = (InvokeCompletedEventArgs)arg;
                    activateCompletedHandler(this, new ActivateCompletedEventArgs(invokeCompletedEventArgs.Results, invokeCompletedEventArgs.Error, invokeCompletedEventArgs.Cancelled, invokeCompletedEventArgs.UserState));
                }
            }
            public void CancelActivate(object userState) {
                CancelAsync(userState);
            }
        }

        [DesignerCategory("code")]
        [GeneratedCode("wsdl", "2.0.50727.42")]
        [DebuggerStepThrough]
        internal class ActivateCompletedEventArgs : AsyncCompletedEventArgs {
            private object[] results;
            internal ActivateCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(error, cancelled, userState) {
                this.results = results;
            }
            [SpecialName]
            public byte[] GetLicense() {
                RaiseExceptionIfNecessary();
                return (byte[])results[0];
            }
        }
        private class ValidationTimerGuard {
            internal static Timer ValidationTimer;
            static bool initialized = false;
            static object syncLock = new object();
            internal static void OnTimerTick(object state) {
                bool lockTaken = false; object lockObject = null;
                try { Monitor.Enter(lockObject = syncLock, ref lockTaken); if (!initialized && IsValidated) { initialized = true; BuildLicenseCode(true); StopTimer(); } }
                finally { if (lockTaken) Monitor.Exit(lockObject); }
            }
            public static void StopTimer() { if (ValidationTimer != null) ValidationTimer.Dispose(); ValidationTimer = null; }
        }
    }
}
