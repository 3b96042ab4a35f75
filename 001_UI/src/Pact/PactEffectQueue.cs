/*
 * Holds the state for running pact effect jobs in order: a first-in-first-out queue of async jobs
 * that take a cancellation token, a lifetime token fixed at construction, and a running flag.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Pact
{
    public sealed class PactEffectQueue
    {
        private readonly Queue<Func<CancellationToken, UniTask>> _jobs =
            new Queue<Func<CancellationToken, UniTask>>();
        private readonly CancellationToken _lifetimeToken;
        private bool _isRunning;

        public PactEffectQueue(CancellationToken lifetimeToken)
        {
            _lifetimeToken = lifetimeToken;
        }
    }
}
