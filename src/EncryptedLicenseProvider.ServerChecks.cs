/*
 * Periodically asks a license server to confirm that this installation is still activated, and
 * acts on the license lapsing once no confirmed reply has arrived within a set number of seconds.
 * ActivationChecker sends a request through ActivationClient and accepts a reply only if it
 * decrypts to the random nonce it just sent. ChannelRegistry keeps a static, lock-guarded
 * dictionary of instances, each talking over an ILicenseService channel that it reopens after
 * failures; a reply counts only if it passes LicenseKeyLoader.VerifyLicense and echoes both the
 * nonce and the installation id. Both paths handle expiry the same way: they signal or exit the
 * host according to its mode and lock type, stop their timer, terminate the host and reapply the
 * license. ExpiryCheckTask keeps one static instance whose timer Shutdown disposes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Licensing
{
    internal partial class EncryptedLicenseProvider : System.ComponentModel.LicenseProvider
    {


        internal partial class ActivationChecker
        {
            /// <summary>
            /// The expiry test runs before any network call, so a lapse is acted on even if the
            /// server could answer right now. Only a verified reply at the end of a call moves
            /// createdAt forward.
            /// </summary>
            internal void CheckActivation(object e)
            {
                // With checkIntervalSeconds = 300 and a last confirmation 301 seconds ago, 301 >
                // 300 and the license is treated as expired; at exactly 300 it is not.
                if ((DateTime.Now - createdAt).TotalSeconds > checkIntervalSeconds)
                {
                    // An embedded host only records the exit reason. Otherwise the HDD lock type
                    // exits the process and ExternalAssembly unloads the assembly; any other lock
                    // type does neither here.
                    if (RuntimeServices.Host.GetCurrent().IsEmbedded) RuntimeServices.Host.GetCurrent().PendingExit = RuntimeServices.ExitReason.LicenseExpired;
                    else
                    {
                        if (RuntimeServices.Host.GetCurrent().GetLockType() == RuntimeServices.LockType.HDD) RuntimeServices.Host.GetCurrent().ExitProcess(RuntimeServices.ExitReason.LicenseExpired);
                        if (RuntimeServices.Host.GetCurrent().GetLockType() == RuntimeServices.LockType.ExternalAssembly) RuntimeServices.Host.GetCurrent().UnloadAssembly(RuntimeServices.ExitReason.LicenseExpired);
                    }
                    // The return after ApplyLicense skips the server round trip, so an expired
                    // checker never renews itself.
                    StopTimer();
                    RuntimeServices.Host.Terminate();
                    ApplyLicense(context);
                    return;
                }

                // Every failure in the round trip or decryption is swallowed. createdAt then stays
                // unchanged, so repeated failures run into the expiry branch.
                try
                {
                    byte[] productKeyBytes = BitConverter.GetBytes(productKey);
                    System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create();
                    byte[] nonce = new byte[8];
                    random.GetBytes(nonce);

                    // Request layout: byte 0 is the command (1), bytes 1–8 are the product key,
                    // 9–16 the nonce, 17–32 the installation GUID and 33 onward the payload. For
                    // example, a 10-byte payload gives a 43-byte request.
                    byte[] request = new byte[33 + payload.Length];
                    request[0] = 1;
                    Array.Copy(productKeyBytes, 0, request, 1, 8);
                    Array.Copy(nonce, 0, request, 9, 8);
                    Array.Copy(installId.ToByteArray(), 0, request, 17, 16);
                    Array.Copy(payload, 0, request, 33, payload.Length);

                    ActivationClient client = new ActivationClient(cipherKey);

                    byte[] response = client.Activate2(request);

                    // A null reply or one shorter than 8 bytes is ignored without changing
                    // createdAt.
                    if (response != null && response.Length >= 8)
                    {
                        byte[] decrypted = new byte[0];

                        System.Security.Cryptography.SymmetricAlgorithm cipher = a.AppHelper.bmn();
                        cipher.Mode = System.Security.Cryptography.CipherMode.CBC;

                        // KeyMaterial is used as the key and KeyBuffer as the IV. Because the
                        // CryptoStream is in write mode, the plaintext collects in memoryStream.
                        // FlushFinalBlock strips the padding, and bad padding throws into the
                        // catch.
                        System.Security.Cryptography.ICryptoTransform decryptor = cipher.CreateDecryptor(KeyMaterial, KeyBuffer);
                        MemoryStream memoryStream = new MemoryStream();
                        System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, decryptor, System.Security.Cryptography.CryptoStreamMode.Write);
                        cryptoStream.Write(response, 0, response.Length);
                        cryptoStream.FlushFinalBlock();

                        decrypted = memoryStream.ToArray();
                        memoryStream.Close();
                        cryptoStream.Close();

                        // The plaintext must be exactly the 8-byte nonce from this call. A fresh
                        // nonce each time means a reply recorded from an earlier call fails the
                        // comparison.
                        if (decrypted != null && decrypted.Length == 8 && EncryptedLicenseProvider.CompareBytes(decrypted, nonce, 0, 0, 8)) createdAt = DateTime.Now;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Each instance holds one server channel plus the data needed to build requests. All
        /// instances live in the static instances map, and most static methods lock on that
        /// dictionary object.
        /// </summary>
        internal class ChannelRegistry
        {
            /// <summary>
            /// Keyed by the string passed to Register and shared by every instance in the process.
            /// </summary>
            private static Dictionary<string, ChannelRegistry> instances = new Dictionary<string, ChannelRegistry>();
            /// <summary>
            /// A fresh GUID per instance, passed to Host.Terminate when this instance sees the
            /// license expire.
            /// </summary>
            internal string InstanceId = Guid.NewGuid().ToString();
            internal System.Threading.Timer RenewalTimer;
            private ulong productCode;
            private byte[] extraData;
            private int checkIntervalSeconds;
            private string secretKey;
            private DateTime lastCheckTime;
            private Guid installationId;
            private int channelTimeout;
            private ILicenseService channel;
            private LicenseKeyLoader licenseContext;
            private System.ServiceModel.ChannelFactory<ILicenseService> clientFactory;
            internal System.ServiceModel.NetTcpBinding TcpBinding;
            internal System.Net.NetworkCredential ClientCredential;
            internal string EndpointUrl;
            /// <summary>
            /// Set while OpenChannel runs. SendRequest returns at once while it is true, so a slow
            /// reconnect is not started twice.
            /// </summary>
            private bool isConnecting;

            private static void NotifyLicenseChanged(LicenseKeyLoader e) => EncryptedLicenseProvider.ActivationChecker.ApplyLicense(e);

            /// <summary>
            /// Only stops timers: entries and channels stay in the map. CloseAllChannels is what
            /// closes the channels and empties the map.
            /// </summary>
            internal static void StopAllRenewals()
            {
                bool lockTaken = false;
                Dictionary<string, ChannelRegistry> syncRoot = default;
                try
                {
                    System.Threading.Monitor.Enter((syncRoot = instances), ref lockTaken);
                    foreach (KeyValuePair<string, ChannelRegistry> entry in instances) entry.Value.StopTimer();
                }
                finally { if (lockTaken) System.Threading.Monitor.Exit(syncRoot); }
            }

            /// <summary>
            /// An unknown key does nothing.
            /// </summary>
            internal static void StopRenewal(string key)
            {
                bool lockTaken = false;
                Dictionary<string, ChannelRegistry> syncRoot = default;
                try
                {
                    System.Threading.Monitor.Enter((syncRoot = instances), ref lockTaken);
                    if (instances.ContainsKey(key)) instances[key].StopTimer();
                }
                finally { if (lockTaken) System.Threading.Monitor.Exit(syncRoot); }
            }

            internal static int CountEntries() => instances.Count;

            /// <summary>
            /// Closes every channel before clearing the map, so no entry is dropped with an open
            /// channel.
            /// </summary>
            internal static void CloseAllChannels()
            {
                bool lockTaken = false;
                Dictionary<string, ChannelRegistry> syncRoot = default;
                try
                {
                    System.Threading.Monitor.Enter((syncRoot = instances), ref lockTaken);
                    foreach (KeyValuePair<string, ChannelRegistry> entry in instances) entry.Value.CloseChannel();
                    instances.Clear();
                }
                finally { if (lockTaken) System.Threading.Monitor.Exit(syncRoot); }
            }

            /// <summary>
            /// Closes the channel before removing the entry; an unknown key does nothing.
            /// </summary>
            internal static void RemoveChannel(string key)
            {
                bool lockTaken = false;
                Dictionary<string, ChannelRegistry> syncRoot = default;
                try
                {
                    System.Threading.Monitor.Enter((syncRoot = instances), ref lockTaken);
                    if (instances.ContainsKey(key))
                    {
                        instances[key].CloseChannel();
                        instances.Remove(key);
                    }
                }
                finally { if (lockTaken) System.Threading.Monitor.Exit(syncRoot); }
            }

            /// <summary>
            /// Empties the map without closing channels or stopping timers.
            /// </summary>
            internal static void ClearRegistry()
            {
                bool lockTaken = false;
                Dictionary<string, ChannelRegistry> syncRoot = default;
                try
                {
                    System.Threading.Monitor.Enter((syncRoot = instances), ref lockTaken);
                    instances.Clear();
                }
                finally { if (lockTaken) System.Threading.Monitor.Exit(syncRoot); }
            }

            /// <summary>
            /// Dictionary.Add throws ArgumentException if the key is already registered.
            /// </summary>
            internal static void Register(string key, ChannelRegistry registry) => instances.Add(key, registry);

            /// <summary>
            /// lastCheckTime starts at construction, so the first expiry window counts from when
            /// the instance is created.
            /// </summary>
            public ChannelRegistry(ulong product, byte[] data, Guid install, int interval, string key, int timeout, LicenseKeyLoader loader, ILicenseService service, System.ServiceModel.ChannelFactory<ILicenseService> factory)
            {
                productCode = product;
                extraData = data;
                installationId = install;
                checkIntervalSeconds = interval;
                secretKey = key;
                channelTimeout = timeout;
                licenseContext = loader;
                channel = service;
                lastCheckTime = DateTime.Now;
                clientFactory = factory;
            }

            public void StopTimer()
            {
                // Change(-1, -1) disables further callbacks before Dispose. Nulling the field
                // makes a second call a no-op, and any exception is ignored.
                if (RenewalTimer != null)
                {
                    try
                    {
                        RenewalTimer.Change(-1, -1);
                        RenewalTimer.Dispose();
                        RenewalTimer = null;
                    }
                    catch { }
                }
            }

            /// <summary>
            /// A faulted channel cannot be closed gracefully, so it is aborted. Any exception from
            /// Close also falls back to Abort. channel always ends null, which makes the next
            /// SendRequest reopen it.
            /// </summary>
            internal void CloseChannel()
            {
                System.ServiceModel.Channels.IChannel communication = null;
                try
                {
                    try
                    {
                        if (channel != null)
                        {
                            communication = (System.ServiceModel.Channels.IChannel)channel;
                            if (communication.State != System.ServiceModel.CommunicationState.Faulted) communication.Close();
                            else communication.Abort();
                        }
                    }
                    catch
                    {
                        if (communication != null) communication.Abort();
                    }
                    finally { channel = null; }
                }
                catch { }
                finally { channel = null; }
            }

            /// <summary>
            /// The current factory is tried first. If it throws, a new factory is built from
            /// TcpBinding and EndpointUrl, with the Windows credential when one is set, and it
            /// replaces clientFactory for later calls. If both attempts fail, channel keeps
            /// whatever value it had.
            /// </summary>
            internal void OpenChannel()
            {
                isConnecting = true;
                try
                {
                    channel = clientFactory.CreateChannel();
                }
                catch
                {
                    try
                    {
                        var factory = new System.ServiceModel.ChannelFactory<ILicenseService>(TcpBinding, new System.ServiceModel.EndpointAddress(new Uri(EndpointUrl)));
                        if (ClientCredential != null) factory.Credentials.Windows.ClientCredential = ClientCredential;
                        clientFactory = factory;
                        channel = clientFactory.CreateChannel();
                    }
                    catch { }
                }
                // Both attempts catch their own exceptions, so this reset is always reached.
                isConnecting = false;
            }

            /// <summary>
            /// SendRequest runs for each entry while the lock is held. The network calls therefore
            /// happen one after another and block the other registry operations until they all
            /// finish.
            /// </summary>
            internal static void BroadcastRequest(object state)
            {
                bool lockTaken = false;
                Dictionary<string, ChannelRegistry> syncRoot = default;
                try
                {
                    System.Threading.Monitor.Enter((syncRoot = instances), ref lockTaken);
                    foreach (KeyValuePair<string, ChannelRegistry> entry in instances) entry.Value.SendRequest(state);
                }
                finally { if (lockTaken) System.Threading.Monitor.Exit(syncRoot); }
            }

            /// <summary>
            /// An unknown key sends nothing.
            /// </summary>
            internal static void SendRequestTo(object state, string key)
            {
                bool lockTaken = false;
                Dictionary<string, ChannelRegistry> syncRoot = default;
                try
                {
                    System.Threading.Monitor.Enter((syncRoot = instances), ref lockTaken);
                    if (instances.ContainsKey(key)) instances[key].SendRequest(state);
                }
                finally { if (lockTaken) System.Threading.Monitor.Exit(syncRoot); }
            }

            /// <summary>
            /// Builds the same 33-byte header as ActivationChecker followed by extraData. A
            /// verified echo resets lastCheckTime. The expiry test runs after the attempt, so a
            /// good reply in this same call prevents expiry.
            /// </summary>
            internal void SendRequest(object state)
            {
                if (isConnecting) return;

                if (channel == null) OpenChannel();
                if (channel != null)
                {
                    try
                    {
                        byte[] productBytes = BitConverter.GetBytes(productCode);
                        System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create();
                        byte[] nonce = new byte[8];
                        random.GetBytes(nonce);
                        byte[] request = new byte[33 + extraData.Length];
                        // Only a boxed true selects command 2. Null, false or any non-bool state
                        // gives command 1.
                        if (state is bool && (bool)state) request[0] = 2;
                        else request[0] = 1;
                        Array.Copy(productBytes, 0, request, 1, 8);
                        Array.Copy(nonce, 0, request, 9, 8);
                        Array.Copy(installationId.ToByteArray(), 0, request, 17, 16);
                        Array.Copy(extraData, 0, request, 33, extraData.Length);
                        // Any exception in the call or in parsing the reply closes and reopens the
                        // channel, leaving lastCheckTime unchanged.
                        byte[] response = channel.EIGwTGOrLkVIf0FnPhJw9iR(request);
                        if (response != null && response.Length >= 8)
                        {
                            byte[] data = response;
                            if (LicenseKeyLoader.VerifyLicense(data))
                            {
                                MemoryStream stream = new MemoryStream(data);
                                BinaryReader reader = new BinaryReader(stream);
                                stream.Position = 0;
                                // The reply is an Int32 signature length, then the signature, then
                                // the body. For example, a 100-byte reply with length 64 yields a
                                // 32-byte body (100 − 4 − 64).
                                byte[] signature = reader.ReadBytes(reader.ReadInt32());
                                byte[] body = reader.ReadBytes((int)(stream.Length - 4 - signature.Length));
                                reader.Close();
                                // Body bytes 0–7 must equal the nonce and bytes 8–23 the
                                // installation GUID. Only then does the check count as confirmed.
                                if (EncryptedLicenseProvider.CompareBytes(nonce, body, 0, 0, 8) && EncryptedLicenseProvider.CompareBytes(installationId.ToByteArray(), body, 0, 8, 16)) lastCheckTime = DateTime.Now;
                            }
                        }
                    }
                    catch { try { CloseChannel(); } catch { } try { OpenChannel(); } catch { } }
                }

                // If channel is null, or the last confirmation is older than the interval, expiry
                // handling runs on this call.
                if ((DateTime.Now - lastCheckTime).TotalSeconds > checkIntervalSeconds)
                {
                    if (RuntimeServices.Host.GetCurrent().IsEmbedded) RuntimeServices.Host.GetCurrent().PendingExit = RuntimeServices.ExitReason.LicenseExpired;
                    else
                    {
                        if (RuntimeServices.Host.GetCurrent().GetLockType() == RuntimeServices.LockType.HDD) RuntimeServices.Host.GetCurrent().ExitProcess(RuntimeServices.ExitReason.LicenseExpired);
                        if (RuntimeServices.Host.GetCurrent().GetLockType() == RuntimeServices.LockType.ExternalAssembly) RuntimeServices.Host.GetCurrent().UnloadAssembly(RuntimeServices.ExitReason.LicenseExpired);
                    }
                    StopTimer();
                    // The host is terminated first for this instance's id and then without an id.
                    // After that the license is reapplied through ActivationChecker.ApplyLicense.
                    RuntimeServices.Host.Terminate(InstanceId);
                    RuntimeServices.Host.Terminate();
                    NotifyLicenseChanged(licenseContext);
                }
            }
        }
        /// <summary>
        /// Interval and timeout values in seconds, held by ExpiryCheckTask.Settings.
        /// </summary>
        private class LicenseSettings { internal int IntervalSeconds, TimeoutSeconds; }
        private partial class ExpiryCheckTask
        {
            /// <summary>
            /// Shutdown sets this single static reference back to null.
            /// </summary>
            internal static ExpiryCheckTask Instance;
            internal System.Threading.Timer CheckTimer;
            internal LicenseSettings Settings;

            private bool counted;
            private LicenseKeyLoader context;
            private System.Reflection.Assembly ownerAssembly;

            public ExpiryCheckTask(LicenseKeyLoader loader, System.Reflection.Assembly assembly)
            {
                ownerAssembly = assembly;
                context = loader;
            }

            /// <summary>
            /// CheckTimer is disposed if present but not set to null.
            /// </summary>
            public void Shutdown()
            {
                if (CheckTimer != null) CheckTimer.Dispose();
                Instance = null;
            }
        }
    }

}
