// Stand-in for the protection runtime that the protector injects into a protected assembly
// (outside code, not rebuilt). It records what the licence code tells it: pending exit, events,
// usage count, removals and terminations. It never ends the process or deletes a file, and this
// plug-in counts as embedded in its host.
using System.Collections.Generic;

internal static class RuntimeServices
{
    internal enum ExitReason { None, LicenseExpired }

    internal enum LockType { None, HDD, ExternalAssembly }

    internal enum RuntimeEvent { LicenseExpired, SupportLicenseExpired }

    internal class Host
    {
        private static readonly Host current = new Host();
        internal static readonly List<string> Terminations = new List<string>();

        internal bool IsEmbedded = true;
        internal ExitReason PendingExit = ExitReason.None;
        internal LockType Lock = LockType.ExternalAssembly;
        internal int UsageCount;
        internal readonly List<RuntimeEvent> Events = new List<RuntimeEvent>();
        internal readonly List<string> Requests = new List<string>();

        internal static Host GetCurrent() => current;

        internal static void Terminate() => Terminate("");

        internal static void Terminate(string instanceId)
        {
            lock (Terminations) Terminations.Add(instanceId);
        }

        internal LockType GetLockType() => Lock;

        internal string GetInstallPath() => typeof(Host).Assembly.Location;

        internal void RaiseEvent(RuntimeEvent e)
        {
            lock (Events) Events.Add(e);
        }

        internal void UpdateUsageCount(int count) => UsageCount = count;

        internal void ExitProcess(ExitReason reason) => Record("exit " + reason);

        internal void UnloadAssembly(ExitReason reason) => Record("unload " + reason);

        internal void RemoveInstalledFiles(string path) => Record("remove files " + path);

        internal void RemoveExternalAssembly(string path) => Record("remove assembly " + path);

        private void Record(string request)
        {
            lock (Requests) Requests.Add(request);
        }
    }
}

namespace IDMKKFPHFONMHEOCJDHOGNANOCPBEACCHLBG
{
    /// <summary>
    /// The runtime's hook around a licence check: the flag GetLicense raises, and the call made
    /// after each check, both recorded.
    /// </summary>
    internal static class HAPAPLKAPEEILJGABKDPGBKDBFCMKLKMPIBB
    {
        internal static bool BFFGAOFOAJOKCLKOBCOGBKOICHGNKALFGDKM;
        internal static int AfterCheckCalls;

        internal static void JFAHGDCLLGJFEOLLOCBBPHMLNNOBAEOBIGHA()
        {
            AfterCheckCalls++;
        }
    }
}
