/*
 * Marks startup work that stopped after a failure, not a new failure.
 */
using System;

namespace Scene.Initializer {
    internal sealed class BootLoadAbortedException : OperationCanceledException { }
}
