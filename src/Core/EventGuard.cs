/*
 * Keeps a thread-safe count of open Enter scopes, so IsActive stays true until every scope is
 * disposed. Each scope clears its owner with Interlocked.Exchange, so disposing it twice still
 * decrements only once.
 */
using System;
using System.Threading;

namespace RhinoGit.Core;

public sealed class EventGuard : IEventGuard
{
    private int _depth;

    public bool IsActive => _depth > 0;

    public IDisposable Enter()
    {
        Interlocked.Increment(ref _depth);
        return new Scope(this);
    }

    private void Exit()
    {
        Interlocked.Decrement(ref _depth);
    }

    private sealed class Scope : IDisposable
    {
        private EventGuard? _owner;

        public Scope(EventGuard owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            EventGuard? owner = Interlocked.Exchange(ref _owner, null);
            owner?.Exit();
        }
    }
}
