/*
 * Contract for a local match: apply seat commands, advance ticks, and read snapshots and the
 * events after a given number.
 */
using System.Collections.Generic;

namespace Seldavan
{
    public interface ILocalMatchSession
    {
        long TickNumber { get; }
        MatchCommandResult Apply(int seat, long commandNumber, MatchCommand command);
        void Step();
        MatchSnapshot Snapshot();
        bool EventsSince(long lastSeen, List<MatchEvent> output);
    }
}
