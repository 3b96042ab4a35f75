/*
 * Wraps the first recorded startup failure as this exception's cause.
 */
using System;

namespace Scene.Initializer {
    internal sealed class BootInitializationException : Exception {
        internal BootInitializationException(Exception cause)
            : base("Startup failed; see the startup failure screen.", cause) { }
    }
}
