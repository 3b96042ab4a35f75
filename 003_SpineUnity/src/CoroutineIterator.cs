/*
 * Packs a resumable coroutine's position into one 32-bit value, where 0 is the initial state and
 * all bits set means done. Callers read their own step through a bit mask. A nested call gets the
 * upper bits by shifting out the caller's bits, and FromNestedCall shifts them back with the
 * caller's step restored.
 */
using System;

namespace Spine.Unity
{
    public struct CoroutineIterator
    {
        private readonly UInt32 state;
        private const UInt32 DoneState = 0xFFFFFFFF;

        public bool IsDone { get { return state == DoneState; } }
        public bool IsInitialState { get { return state == 0; } }

        public CoroutineIterator(UInt32 state = 0)
        {
            this.state = state;
        }

        public static readonly CoroutineIterator Done = new CoroutineIterator(DoneState);

        public UInt32 State(UInt32 mask)
        {
            return state & mask;
        }

        public CoroutineIterator NextState()
        {
            return new CoroutineIterator(state + 1);
        }

        public CoroutineIterator YieldReturnAtState(UInt32 callerState, UInt32 mask)
        {
            return new CoroutineIterator((state & ~mask) | callerState);
        }

        /// <summary>
        /// Example with 4 caller bits: 0x35 becomes 0x3 for the nested call, and FromNestedCall
        /// with callerState 5 rebuilds 0x35.
        /// </summary>
        public CoroutineIterator ToNestedCall(int numCallerMaskBits)
        {
            return new CoroutineIterator(state >> numCallerMaskBits);
        }

        public CoroutineIterator FromNestedCall(UInt32 callerState, int numCallerMaskBits)
        {
            return new CoroutineIterator((state << numCallerMaskBits) | callerState);
        }
    }
}
