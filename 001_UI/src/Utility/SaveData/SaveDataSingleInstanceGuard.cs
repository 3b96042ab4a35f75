/*
 * Stops a second process from using the same save-data directory by holding a named system mutex
 * from assembly load until quit. The mutex name comes from the persistent data root and the build
 * type, so different roots or build types do not block each other. A process that finds the mutex
 * already created marks itself secondary, drops its handle and quits. Beta builds skip the guard.
 * If the mutex cannot be set up, the failure is logged and the process keeps running as primary.
 */
#nullable enable
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Utility.SaveData
{
    internal static class SaveDataSingleInstanceGuard
    {
        private static Mutex? _saveRootMutex;
        /// <summary>
        /// This is true only when this process created the mutex. In that case the initiallyOwned
        /// argument gave ownership to the thread that created it.
        /// </summary>
        private static bool _ownsMutex;

        internal static bool IsSecondaryProcess { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void AcquireSaveRoot()
        {
            if (BaseSystem.BuildDefinition.IsBeta)
            {
                return;
            }

            try
            {
                string mutexName = CreateMutexName(
                    ApplicationStorageContext.PersistentDataRoot,
                    BaseSystem.BuildDefinition.CurrentBuild);
                // When createdNew is false, another process already has a mutex with this name,
                // and this thread is not given ownership.
                _saveRootMutex = new Mutex(true, mutexName, out bool createdNew);
                _ownsMutex = createdNew;
                IsSecondaryProcess = !createdNew;

                if (IsSecondaryProcess)
                {
                    _saveRootMutex.Dispose();
                    _saveRootMutex = null;
                    Debug.LogWarning(
                        "Another Lazy Witch's Factory process is already using this save-data directory. " +
                        "The secondary process will close without reading or writing save data.");
                    Application.Quit();
                    return;
                }

                // The release is tied to quitting, so the name stays held for the whole session.
                Application.quitting += ReleaseSaveRoot;
            }
            catch (Exception exception)
            {
                _saveRootMutex?.Dispose();
                _saveRootMutex = null;
                // After a failure the process counts as primary, so it keeps reading and writing
                // save data without the guard.
                _ownsMutex = false;
                IsSecondaryProcess = false;
                Debug.LogWarning($"The save-data single-instance guard could not be established.\n{exception}");
            }
        }

        internal static string CreateMutexName(
            string persistentDataPath,
            BaseSystem.BuildDefinition.BuildType buildType)
        {
            if (string.IsNullOrWhiteSpace(persistentDataPath))
            {
                throw new ArgumentException("A persistent data path is required.", nameof(persistentDataPath));
            }

            // Converting to a full path, dropping trailing separators and upper-casing means the
            // same directory gives the same name, whether or not it has a trailing slash and in
            // any letter case.
            string fullPath = Path.GetFullPath(persistentDataPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();
            string identity = $"{fullPath}|{(int)buildType}";

            using SHA256 sha256 = SHA256.Create();
            // The SHA-256 hash becomes 64 lowercase hex characters. This keeps the name a fixed
            // length and free of path separators.
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(identity));
            var builder = new StringBuilder(hash.Length * 2);
            foreach (byte value in hash)
            {
                builder.Append(value.ToString("x2"));
            }

            return $"LazyWitchFactory.SaveData.{builder}";
        }

        private static void ReleaseSaveRoot()
        {
            // Unsubscribes first. Together with the null check, this makes a second call do
            // nothing.
            Application.quitting -= ReleaseSaveRoot;
            if (_saveRootMutex == null)
            {
                return;
            }

            try
            {
                if (_ownsMutex)
                {
                    _saveRootMutex.ReleaseMutex();
                }
            }
            catch (ApplicationException)
            {
                // Thrown when the calling thread does not own the mutex.
            }
            finally
            {
                // The handle is disposed even if the release threw, and the fields are reset so
                // later checks see no mutex.
                _saveRootMutex.Dispose();
                _saveRootMutex = null;
                _ownsMutex = false;
            }
        }
    }
}
