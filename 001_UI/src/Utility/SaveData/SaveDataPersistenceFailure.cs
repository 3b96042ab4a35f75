/*
 * Sorts exceptions from save-data file I/O into recoverable and transient cases, and checks
 * whether a file exists. IsRecoverable accepts broad I/O, access and security failures.
 * IsTransientFileAccessFailure narrows this to failures that may clear on a retry, and it is the
 * filter the file retry helper uses.
 */
#nullable enable
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security;

namespace Utility.SaveData
{
    internal static class SaveDataPersistenceFailure
    {
        private const int ErrorAccessDenied = 5;
        private const int ErrorSharingViolation = 32;
        private const int ErrorLockViolation = 33;
        private const int ErrorUnableToRemoveReplaced = 1175;

        internal static bool IsRecoverable(Exception exception)
        {
            return exception is not InvalidDataException &&
                   exception is IOException or UnauthorizedAccessException or SecurityException;
        }

        internal static bool IsTransientFileAccessFailure(Exception exception)
        {
            if (exception is InvalidDataException) return false;
            if (exception is UnauthorizedAccessException) return true;
            if (exception is not IOException ioException) return false;

            // For I/O errors that come from Win32, the low 16 bits of HResult hold the Win32 error
            // code. For example, a sharing violation yields 32. Any other I/O code, such as file
            // not found, is not treated as transient.
            int win32Code = ioException.HResult & 0xFFFF;
            return win32Code is ErrorAccessDenied
                or ErrorSharingViolation
                or ErrorLockViolation
                or ErrorUnableToRemoveReplaced;
        }

        internal static bool FileExistsOrThrow(
            string path,
            Func<string, FileAttributes>? getAttributes = null)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A file path is required.", nameof(path));
            }

            getAttributes ??= File.GetAttributes;
            try
            {
                // Unlike File.Exists, this does not turn every failure into false. Only a missing
                // file or directory returns false; other errors, such as access denied, reach the
                // caller.
                getAttributes(path);
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
        }
    }
}
