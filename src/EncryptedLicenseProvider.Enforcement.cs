/*
 * Timer callbacks that enforce license limits from inside the provider. ExpiryCheckTask reacts to
 * a check tick, ExpiryCheckTask2 compares a stored issue date with the license's date, and
 * UsageCountTask adds elapsed days to a stored counter and compares it with a limit. Once a limit
 * is passed, each task bumps the shared TimeoutSeconds once per task object. When the team or
 * non-team threshold is then met, it raises an expiry event through the runtime host and removes
 * files according to the lock type. It may also disable the main window, show a message and
 * terminate the process. ExpiryCheckTask2 and UsageCountTask hold SyncRoot for their whole check,
 * and each keeps a static instance that Release clears after disposing its timer.
 */
namespace Licensing
{
    partial class EncryptedLicenseProvider : System.ComponentModel.LicenseProvider
    {
        private partial class ExpiryCheckTask
        {
            /// <summary>
            /// Disposes CheckTimer before anything else so no further ticks are queued for this
            /// object; an exception from disposal is swallowed so the check still runs.
            /// </summary>
            internal void OnCheckTick(object arg)
            {
                try
                {
                    CheckTimer.Dispose();
                }
                catch
                {
                }

                // The counted flag makes TimeoutSeconds grow by exactly one per ExpiryCheckTask
                // object, however many times this callback runs.
                if (!counted)
                {
                    Settings.TimeoutSeconds++;
                    counted = true;
                }
                // Everything that follows is wrapped in a catch-all, so a failure in an event, a
                // file removal or a message never escapes onto the timer thread.
                try
                {
                    // Team licenses act only once TimeoutSeconds has reached IntervalSeconds, e.g.
                    // IntervalSeconds 3 needs three counted increments; non-team licenses act as
                    // soon as TimeoutSeconds is above zero, so the first increment is enough.
                    if ((context.IsTeamLicense && Settings.IntervalSeconds <= Settings.TimeoutSeconds) || (!context.IsTeamLicense && Settings.TimeoutSeconds > 0))
                    {
                        // Exactly one event is raised: SupportLicenseExpired for licenses with
                        // support included, LicenseExpired for all others.
                        if (context != null &&
                        context.IsSupportIncluded)
                            RuntimeServices.Host.GetCurrent().RaiseEvent(RuntimeServices.RuntimeEvent.SupportLicenseExpired);
                        else
                            RuntimeServices.Host.GetCurrent().RaiseEvent(RuntimeServices.RuntimeEvent.LicenseExpired);

                        // The lock type picks the cleanup: HDD removes installed files under the
                        // install path, ExternalAssembly removes the external assembly from that
                        // path, and any other lock type removes nothing. GetLockType is queried
                        // again for each test.
                        if (RuntimeServices.Host.GetCurrent().GetLockType() ==
                            RuntimeServices.LockType.HDD)
                            RuntimeServices.Host.GetCurrent().RemoveInstalledFiles(RuntimeServices.Host.GetCurrent().GetInstallPath());

                        if (RuntimeServices.Host.GetCurrent().GetLockType() ==
                            RuntimeServices.LockType.ExternalAssembly)
                            RuntimeServices.Host.GetCurrent().RemoveExternalAssembly(RuntimeServices.Host.GetCurrent().GetInstallPath());


                        // On hardware-bound licenses the message shown is the ContactPhone text of
                        // the context, passed on without any placeholder replacement.
                        if (context.IsHardwareBound)
                        {
                            if (context.ShowSplash)
                            {
                                // A reminder timer is scheduled only when IsLicensed is set. It
                                // overwrites the static ReminderTask field, and its callback
                                // disposes that timer and terminates the process, so it acts as a
                                // delayed exit after the Status due time.
                                if (EncryptedLicenseProvider.IsLicensed) EncryptedLicenseProvider.ReminderTask.reminderTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new EncryptedLicenseProvider.ReminderTask().OnReminderTick), null, EncryptedLicenseProvider.Status, 30000);
                                try
                                {
                                    // Disables input to the main window before the message is
                                    // shown; failures are swallowed.
                                    EncryptedLicenseProvider.EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false);
                                }
                                catch
                                {
                                }
                            }
                            string te = context.ContactPhone;

                            // The message is shown after the window is disabled, so the user can
                            // only respond to the message.
                            EncryptedLicenseProvider.ShowMessage(te);
                        }

                        // This termination depends only on ShowSplash and not on IsHardwareBound,
                        // so it also runs for licenses that showed no message.
                        if (context.ShowSplash)
                        {
                            try
                            {
                                // Ends the process with exit code 1; an exception is swallowed and
                                // the callback simply returns.
                                EncryptedLicenseProvider.TerminateProcess(EncryptedLicenseProvider.GetCurrentProcess(), 1);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }
        private class ReminderTask
        {
            /// <summary>
            /// Shared by every ReminderTask object. The callback disposes whatever timer is stored
            /// here when it fires, which is the one most recently assigned.
            /// </summary>
            internal static System.Threading.Timer reminderTimer;
            /// <summary>
            /// Disposes the timer first so its 30000 ms period cannot fire again, then terminates
            /// the process with exit code 1.
            /// </summary>
            internal void OnReminderTick(object arg)
            {
                reminderTimer.Dispose();
                try
                {
                    EncryptedLicenseProvider.TerminateProcess(EncryptedLicenseProvider.GetCurrentProcess(), 1);
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// Periodic check against a date limit. It keeps the license definition, the mutable stored
        /// data and the type used to persist that data. The timer field is assigned by whoever
        /// schedules CheckExpiration and is disposed by Release or by the check itself.
        /// </summary>
        private class ExpiryCheckTask2
        {
            internal System.Threading.Timer timer;
            /// <summary>
            /// Assigned from outside the constructor; it must be set before the check reaches the
            /// counter increment.
            /// </summary>
            internal EncryptedLicenseProvider.LicenseSettings state;
            private bool counted;
            private EncryptedLicenseProvider.LicenseKeyLoader license;
            private EncryptedLicenseProvider.LicenseData data;
            private System.Type licenseType;
            private byte[] key = new byte[0];
            private byte[] iv = new byte[0];

            public ExpiryCheckTask2(EncryptedLicenseProvider.LicenseKeyLoader licenseInfo, EncryptedLicenseProvider.LicenseData licenseData, System.Type type, byte[] keyBytes, byte[] ivBytes)
            {
                license = licenseInfo;
                data = licenseData;
                licenseType = type;
                key = keyBytes;
                iv = ivBytes;
            }
            /// <summary>
            /// Disposes the timer if one was assigned, then clears the static instance so a new
            /// task can be registered.
            /// </summary>
            public void Release()
            {
                if (timer != null) timer.Dispose();
                instance = null;
            }

            internal static EncryptedLicenseProvider.ExpiryCheckTask2 instance;
            /// <summary>
            /// Monitor.Enter with the lockTaken flag lets the finally block release SyncRoot only
            /// if it was actually acquired, even when Enter itself throws.
            /// </summary>
            internal void CheckExpiration(object arg)
            {
                string te;
                bool WasEntered = false;
                try
                {
                    System.Threading.Monitor.Enter(EncryptedLicenseProvider.SyncRoot, ref WasEntered);
                    // Moves the stored IssueDate forward to now and persists it whenever now is at
                    // or after it. Stored 10:00 and now 10:05 gives 10:05; if the clock then reads
                    // 9:00, the stored value stays at 10:05 and is not rewritten.
                    if (System.DateTime.Compare(System.DateTime.Now, data.IssueDate) >= 0)
                    {
                        data.IssueDate = System.DateTime.Now;
                        EncryptedLicenseProvider.StoreLicense(
                        ref data,
                        licenseType,
                        true, null);
                    }
                    // Expiry is reached when the tracked date is at or after the license's
                    // IssuedOn. Because the tracked date never moves backward on this path,
                    // setting the clock back does not bring it below that limit again.
                    if (data.IssueDate >= license.IssuedOn)
                    {
                        if (!counted)
                        {
                            state.TimeoutSeconds++;
                            counted = true;
                        }
                        // Same team and non-team threshold as in OnCheckTick, applied to the state
                        // field.
                        if ((license.IsTeamLicense && state.IntervalSeconds <= state.TimeoutSeconds) || (!license.IsTeamLicense && state.TimeoutSeconds > 0))
                        {
                            try
                            {
                                if (license != null &&
                                license.IsSupportIncluded)
                                    RuntimeServices.Host.GetCurrent().RaiseEvent(RuntimeServices.RuntimeEvent.SupportLicenseExpired);
                                else
                                    RuntimeServices.Host.GetCurrent().RaiseEvent(RuntimeServices.RuntimeEvent.LicenseExpired);

                                if (RuntimeServices.Host.GetCurrent().GetLockType() ==
                                    RuntimeServices.LockType.HDD)
                                    RuntimeServices.Host.GetCurrent().RemoveInstalledFiles(RuntimeServices.Host.GetCurrent().GetInstallPath());

                                if (RuntimeServices.Host.GetCurrent().GetLockType() ==
                                    RuntimeServices.LockType.ExternalAssembly)
                                    RuntimeServices.Host.GetCurrent().RemoveExternalAssembly(RuntimeServices.Host.GetCurrent().GetInstallPath());

                                // Stops further checks once the expiry actions have run; the
                                // method still continues to the message and termination steps
                                // below.
                                timer.Dispose();

                                // Multi-machine licenses build their message from the Company
                                // template: HostKey becomes IssuedOn and NowKey becomes the
                                // current time, both in default ToString format.
                                if (license.IsMultiMachine)
                                {
                                    te = license.Company;
                                    te = te.Replace(EncryptedLicenseProvider.MessagePlaceholders.HostKey, license.IssuedOn.ToString());
                                    te = te.Replace(EncryptedLicenseProvider.MessagePlaceholders.NowKey, System.DateTime.Now.ToString());

                                    // With ShowSplash set, the delayed reminder exit is scheduled
                                    // when IsLicensed is set, and the main window is disabled
                                    // before the message is shown.
                                    if (license.ShowSplash)
                                    {
                                        if (EncryptedLicenseProvider.IsLicensed) EncryptedLicenseProvider.ReminderTask.reminderTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new EncryptedLicenseProvider.ReminderTask().OnReminderTick), null, EncryptedLicenseProvider.Status, 30000);
                                        try
                                        {
                                            EncryptedLicenseProvider.EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false);
                                        }
                                        catch
                                        {
                                        }
                                    }

                                    EncryptedLicenseProvider.ShowMessage(te);
                                }
                                // Terminates with exit code 1. The return inside try still passes
                                // through finally, so SyncRoot is released.
                                if (license.ShowSplash)
                                {
                                    try
                                    {
                                        EncryptedLicenseProvider.TerminateProcess(EncryptedLicenseProvider.GetCurrentProcess(), 1);
                                    }
                                    catch
                                    {
                                    }
                                    return;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                finally
                {
                    // Releases the lock only if Enter succeeded, on every exit path, including the
                    // return and swallowed exceptions.
                    if (WasEntered)
                        System.Threading.Monitor.Exit(EncryptedLicenseProvider.SyncRoot);
                }
            }
        }
        /// <summary>
        /// Periodic check that counts whole days of use in the Version field of the stored data and
        /// compares the total with the license's ProjectCount.
        /// </summary>
        private class UsageCountTask
        {
            internal static EncryptedLicenseProvider.UsageCountTask instance;
            internal System.Threading.Timer timer;
            private EncryptedLicenseProvider.LicenseKeyLoader license;
            private EncryptedLicenseProvider.LicenseData data;
            internal EncryptedLicenseProvider.LicenseSettings state;
            private bool counted;
            private System.Type licenseType;
            private byte[] key = new byte[0];
            private byte[] iv = new byte[0];

            public UsageCountTask(EncryptedLicenseProvider.LicenseKeyLoader licenseInfo, EncryptedLicenseProvider.LicenseData licenseData, System.Type type, byte[] keyBytes, byte[] ivBytes)
            {
                license = licenseInfo;
                data = licenseData;
                licenseType = type;
                key = keyBytes;
                iv = ivBytes;
            }
            public void Release()
            {
                if (timer != null) timer.Dispose();
                instance = null;
            }

            /// <summary>
            /// Runs under SyncRoot like CheckExpiration. It first folds elapsed days into the
            /// counter and persists them, then applies the limit.
            /// </summary>
            internal void CheckUsageCount(object arg)
            {
                int TimeCalc;
                System.DateTime now;
                int timedif;
                string te;
                bool WasEntered = false;
                try
                {
                    System.Threading.Monitor.Enter(EncryptedLicenseProvider.SyncRoot, ref WasEntered);
                    TimeCalc = data.Version;
                    // TimeCalc equals Version, so this branch runs whenever the whole-day
                    // difference between now and ExpiryDate is nonzero in either direction. For
                    // example, 15:00 on the same day as a midnight ExpiryDate gives 0 days and
                    // skips the update.
                    if (TimeCalc != (data.Version + System.Math.Abs(System.DateTime.Now.Subtract(data.ExpiryDate).Days)))
                    {
                        // Days are added only when now is after ExpiryDate, e.g. Version 5 with
                        // ExpiryDate three days back becomes 8. A clock set earlier adds nothing
                        // but still resets ExpiryDate.
                        if (System.DateTime.Now.CompareTo(data.ExpiryDate) > 0) data.Version = data.Version + System.Math.Abs(System.DateTime.Now.Subtract(data.ExpiryDate).Days);
                        // Truncating to today's midnight makes later differences count whole days
                        // from the start of the day.
                        now = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day);
                        data.ExpiryDate = now;

                        // The host receives the new count before the data is persisted by
                        // StoreLicense.
                        RuntimeServices.Host.GetCurrent().UpdateUsageCount(
                            data.Version);

                        EncryptedLicenseProvider.StoreLicense(
                                ref data,
                                licenseType,
                                true, null);
                    }
                    // The limit is strict: with ProjectCount 30, a Version of 30 is still allowed
                    // and 31 triggers.
                    if (data.Version > license.ProjectCount)
                    {
                        if (!counted)
                        {
                            state.TimeoutSeconds++;
                            counted = true;
                        }
                        if ((license.IsTeamLicense && state.IntervalSeconds <= state.TimeoutSeconds) || (!license.IsTeamLicense && state.TimeoutSeconds > 0))
                        {
                            try
                            {
                                if (license != null &&
                                license.IsSupportIncluded)
                                    RuntimeServices.Host.GetCurrent().RaiseEvent(RuntimeServices.RuntimeEvent.SupportLicenseExpired);
                                else
                                    RuntimeServices.Host.GetCurrent().RaiseEvent(RuntimeServices.RuntimeEvent.LicenseExpired);

                                if (RuntimeServices.Host.GetCurrent().GetLockType() ==
                                    RuntimeServices.LockType.HDD)
                                    RuntimeServices.Host.GetCurrent().RemoveInstalledFiles(RuntimeServices.Host.GetCurrent().GetInstallPath());

                                if (RuntimeServices.Host.GetCurrent().GetLockType() ==
                                    RuntimeServices.LockType.ExternalAssembly)
                                    RuntimeServices.Host.GetCurrent().RemoveExternalAssembly(RuntimeServices.Host.GetCurrent().GetInstallPath());

                                timer.Dispose();

                                if (license.IsVolume)
                                {
                                    // Remaining days are clamped at zero. Inside this branch
                                    // Version is always above ProjectCount, so the value is always
                                    // 0 here, e.g. 30 − 32 = −2, which becomes 0.
                                    timedif = license.ProjectCount - data.Version;
                                    if (timedif < 0) timedif = 0;
                                    // The volume message template comes from BuyUrl: TrialKey
                                    // becomes the used count, DomainKey the limit and UsageKey the
                                    // remaining days.
                                    te = license.BuyUrl;
                                    te = te.Replace(EncryptedLicenseProvider.MessagePlaceholders.TrialKey, data.Version.ToString());
                                    te = te.Replace(EncryptedLicenseProvider.MessagePlaceholders.DomainKey, license.ProjectCount.ToString());
                                    te = te.Replace(EncryptedLicenseProvider.MessagePlaceholders.UsageKey, timedif.ToString());

                                    if (license.ShowSplash)
                                    {
                                        if (EncryptedLicenseProvider.IsLicensed) EncryptedLicenseProvider.ReminderTask.reminderTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new EncryptedLicenseProvider.ReminderTask().OnReminderTick), null, EncryptedLicenseProvider.Status, 30000);
                                        try
                                        {
                                            EncryptedLicenseProvider.EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false);
                                        }
                                        catch
                                        {
                                        }
                                    }

                                    EncryptedLicenseProvider.ShowMessage(te);
                                }
                                if (license.ShowSplash)
                                {
                                    try
                                    {
                                        EncryptedLicenseProvider.TerminateProcess(EncryptedLicenseProvider.GetCurrentProcess(), 1);
                                    }
                                    catch
                                    {
                                    }
                                    // Leaves after terminating; the finally block below still
                                    // releases SyncRoot.
                                    return;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                finally
                {
                    // Same guarded release as in CheckExpiration.
                    if (WasEntered)
                        System.Threading.Monitor.Exit(EncryptedLicenseProvider.SyncRoot);
                }
            }
        }

        private partial class LicenseHolder
        {
            /// <summary>
            /// Static registration slot that Release clears; ExpiryTimer is assigned from outside
            /// and disposed only by Release.
            /// </summary>
            internal static EncryptedLicenseProvider.LicenseHolder instance;
            internal System.Threading.Timer ExpiryTimer;
            private EncryptedLicenseProvider.LicenseKeyLoader Options;
            private EncryptedLicenseProvider.LicenseData Usage;
            internal EncryptedLicenseProvider.LicenseSettings State;
            private bool counted;
            private System.Type checkedType;

            public void Release()
            {
                if (ExpiryTimer != null) ExpiryTimer.Dispose();
                instance = null;
            }
            private byte[] key = new byte[0];
            private byte[] iv = new byte[0];

            /// <summary>
            /// Stores the same inputs that the task classes take: the license definition, the
            /// stored data, the type and the two byte arrays.
            /// </summary>
            public LicenseHolder(EncryptedLicenseProvider.LicenseKeyLoader licenseInfo, EncryptedLicenseProvider.LicenseData licenseData, System.Type type, byte[] keyBytes, byte[] ivBytes)
            {
                Options = licenseInfo;
                Usage = licenseData;
                checkedType = type;
                key = keyBytes;
                iv = ivBytes;
            }
        }
    }
}
