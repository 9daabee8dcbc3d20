using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Licensing;
using Microsoft.Win32;
using static a.AppHelper;

/// <summary>
/// Reaches the licence code's private nested classes and private static fields by reflection
/// (their accessibility stays as it is), and tidies what the licence store writes.
/// </summary>
internal static class Nested
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    // Enforcement task: its settings field, its timer field (disposed by the code) and its check.
    private static readonly string[][] Tasks =
    {
        new[] { "ExpiryCheckTask", "Settings", "CheckTimer", "OnCheckTick" },
        new[] { "ExpiryCheckTask2", "state", "timer", "CheckExpiration" },
        new[] { "UsageCountTask", "state", "timer", "CheckUsageCount" },
        new[] { "LicenseHolder", "State", "ExpiryTimer", "CheckUsage" },
    };

    internal static object New(string type, params object[] args) =>
        Activator.CreateInstance(typeof(EncryptedLicenseProvider).GetNestedType(type, Any), Any, null, args, null);

    internal static object Get(object target, string field) => Field(target, field).GetValue(target is Type ? null : target);

    internal static void Set(object target, string field, object value) => Field(target, field).SetValue(target is Type ? null : target, value);

    private static FieldInfo Field(object target, string name) => (target as Type ?? target.GetType()).GetField(name, Any);

    /// <summary>LicenseSettings shared by tasks; IntervalSeconds is a team licence's threshold.</summary>
    internal static object Settings(int threshold)
    {
        object settings = New("LicenseSettings");
        Set(settings, "IntervalSeconds", threshold);
        return settings;
    }

    /// <summary>An enforcement task over the loader and usage data, with the settings and a dummy timer set.</summary>
    internal static object Task(string type, EncryptedLicenseProvider.LicenseKeyLoader loader, EncryptedLicenseProvider.LicenseData data, object settings)
    {
        string[] t = Array.Find(Tasks, x => x[0] == type);
        object task = type == "ExpiryCheckTask"
            ? New(type, loader, typeof(EncryptedLicenseProvider).Assembly)
            : New(type, loader, data, typeof(EncryptedLicenseProvider), EncryptedLicenseProvider.KeyMaterial, EncryptedLicenseProvider.KeyBuffer);
        Set(task, t[1], settings);
        Set(task, t[2], new Timer(_ => { }));
        return task;
    }

    /// <summary>Runs the task's timer callback once.</summary>
    internal static void Tick(object task) =>
        task.GetType().GetMethod(Array.Find(Tasks, x => x[0] == task.GetType().Name)[3], Any).Invoke(task, new object[] { null });

    internal static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static string RegistryKey(string code) => EncryptedLicenseProvider.MessagePlaceholders.ProductNameKey + code + bmr(612);

    // Under Mono CommonApplicationData is /usr/share, and ManufacturerKey a token: the file lands beside it.
    internal static string StoreFile(string code) =>
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + EncryptedLicenseProvider.MessagePlaceholders.ManufacturerKey + code;

    /// <summary>Deletes what StoreLicense wrote for the cached machine code and the machine key.</summary>
    internal static void CleanStore()
    {
        foreach (string code in new[] { EncryptedLicenseProvider.CachedCode, EncryptedLicenseProvider.ComputedKey })
        {
            Registry.CurrentUser.DeleteSubKeyTree(RegistryKey(code), false);
            File.Delete(StoreFile(code));
        }
    }
}
