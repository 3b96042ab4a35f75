/*
 * Decides which exceptions thrown while deserializing mean that the saved content itself is bad,
 * as opposed to other failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Utility.SaveData
{
    internal static class SaveDataSerializationFailure
    {
        internal static bool IsContentFailure(Exception exception)
        {
            // The ArgumentException check also covers its subclasses, such as
            // ArgumentNullException and ArgumentOutOfRangeException. EndOfStreamException is the
            // only IOException type included.
            return exception is CryptographicException
                || exception is FormatException
                || exception is InvalidOperationException
                || exception is ArgumentException
                || exception is InvalidCastException
                || exception is OverflowException
                || exception is IndexOutOfRangeException
                || exception is KeyNotFoundException
                || exception is EndOfStreamException;
        }
    }
}
