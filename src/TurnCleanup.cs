/*
 * Runs queued cleanup actions in reverse order of registration, emptying the queue first.
 */
using System;
using System.Collections.Generic;

namespace EvdaZa;

internal static class TurnCleanup
{
    internal static void Run(List<Action> actions)
    {
        // The snapshot and clear come first, so actions queued while the loop runs stay for the
        // next run.
        Action[] snapshot = actions.ToArray();
        actions.Clear();
        for (int i = snapshot.Length - 1; i >= 0; i--)
        {
            snapshot[i]();
        }
    }
}
