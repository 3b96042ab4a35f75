/*
 * Resolves, once per process, which storage session Unity storage code will use, based on the
 * command-line arguments. The Session getter does the work lazily under a lock and caches the
 * result. A failure is cached too, so every later access throws with the first error inside.
 * ResolveBeforeStartup forces this resolution at subsystem registration and quits the player with
 * exit code 2 if it fails. After a successful resolution, the session is disposed when the process
 * exits or the domain unloads.
 */
using System;
using UnityEngine;

namespace Utility.SaveData
{
    /// <summary>
    /// Process startup resolves one storage session before any Unity storage consumer.
    /// </summary>
    public static class ApplicationStorageContext
    {
        /// <summary>
        /// Guards _session, _failure and _resolved, so concurrent first reads resolve only once.
        /// </summary>
        private static readonly object GATE = new();
        private static ApplicationStorageSession _session;
        private static Exception _failure;
        private static bool _resolved;

        /// <summary>
        /// Both properties go through Session, so the first read of either can trigger resolution
        /// and can throw.
        /// </summary>
        public static string PersistentDataRoot => Session.Root;
        public static bool IsIsolated => Session.IsIsolated;
        internal static ApplicationStorageSession Session
        {
            get
            {
                lock (GATE)
                {
                    // A cached failure wins over everything else, so a failed process never
                    // quietly gets a normal session later.
                    if (_failure != null)
                        throw new InvalidOperationException(
                            "Storage initialization failed; normal storage fallback is forbidden.",
                            _failure);
                    if (_resolved)
                        return _session;

                    // This is set before the work starts, so a throw still counts as resolved and
                    // the catch records it in _failure.
                    _resolved = true;
                    try
                    {
                        var args = Environment.GetCommandLineArgs();
                        var descriptor = FindDescriptor(args);
                        // Either flag makes a descriptor mandatory, so these runs cannot fall back
                        // to the normal session.
                        var requireDescriptor = Array.IndexOf(args, "-zalraliaRequireIsolation") >= 0 ||
                                                Array.IndexOf(args, "-zalraliaSpinePermanentStall") >= 0;
                        if (descriptor == null && requireDescriptor)
                            throw new InvalidOperationException(
                                "This diagnostic process requires an operation descriptor.");
                        // Without a descriptor the normal session is built on persistentDataPath.
                        // The third argument to Open is true in the editor or in debug builds.
                        _session = descriptor == null
                            ? ApplicationStorageSession.Normal(Application.persistentDataPath)
                            : ApplicationStorageSession.Open(
                                descriptor,
                                Application.persistentDataPath,
                                Application.isEditor || Debug.isDebugBuild);
                        // The release handlers are attached only after a session exists.
                        AppDomain.CurrentDomain.ProcessExit += ReleaseLease;
                        AppDomain.CurrentDomain.DomainUnload += ReleaseLease;
                        return _session;
                    }
                    catch (Exception exception)
                    {
                        _failure = exception;
                        throw;
                    }
                }
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResolveBeforeStartup()
        {
            try
            {
                // The discarded read exists only to run the Session getter early.
                _ = Session;
            }
            catch (Exception exception)
            {
                // Writes only the message, then quits with exit code 2 so a calling process can
                // see the refusal.
                Console.Error.WriteLine($"Diagnostic storage initialization refused: {exception.Message}");
                Application.Quit(2);
            }
        }

        internal static string FindDescriptor(string[] args)
        {
            string descriptor = null;
            for (var index = 0; index < args.Length; index++)
            {
                if (args[index] != "-zalraliaOperationDescriptor")
                    continue;

                // The flag may appear once and needs a following value not starting with "-".
                // "-zalraliaOperationDescriptor -x" throws.
                if (descriptor != null || index + 1 == args.Length ||
                    args[index + 1].StartsWith("-", StringComparison.Ordinal))
                    throw new ArgumentException("Exactly one operation descriptor path is required.");
                // The pre-increment takes the value and skips it, so the loop does not test the
                // value itself as a flag.
                descriptor = args[++index];
            }

            // Returns null when the flag is absent.
            return descriptor;
        }

        /// <summary>
        /// Goes through Session, so it throws if resolution failed.
        /// </summary>
        public static void RequireIsolatedFaultProcess()
        {
            Session.RequireIsolatedFaultProcess();
        }

        private static void ReleaseLease(object sender, EventArgs args)
        {
            // The null check skips disposal when no session was created. Both ProcessExit and
            // DomainUnload can reach this handler.
            _session?.Dispose();
        }
    }
}
