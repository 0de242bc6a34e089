// Server stand-in: the match record in its smallest form — an id, the two players and the kind (CASUAL or STAKES) —
// as invite matches (Friends.cs) create it; the online matches (Matches.cs) take it over. Creating one records the
// two players as each other's recent opponents (GET /recent-opponents).
using System;
using System.Collections.Generic;

namespace TorneRex.Server
{
    public sealed partial class Match
    {
        public string Id, PlayerA, PlayerB, Mode;
    }

    public sealed partial class State
    {
        public readonly Dictionary<string, Match> Matches = new Dictionary<string, Match>();
        readonly Dictionary<string, List<string>> _recentOpponents = new Dictionary<string, List<string>>();

        /// <summary>A new match between a (role A) and b (role B). Call under Gate.</summary>
        public Match CreateMatch(Account a, Account b, string mode)
        {
            var m = new Match { Id = Guid.NewGuid().ToString(), PlayerA = a.Id, PlayerB = b.Id, Mode = mode };
            Matches[m.Id] = m;
            AddRecent(a.Id, b.Id);
            AddRecent(b.Id, a.Id);
            MatchPaths.Begin(this, m); // the match opens at round 1's commit phase (Matches.cs)
            return m;
        }

        void AddRecent(string who, string opp)
        {
            if (!_recentOpponents.TryGetValue(who, out var l)) _recentOpponents[who] = l = new List<string>();
            l.Remove(opp);
            l.Insert(0, opp);
            if (l.Count > 10) l.RemoveAt(l.Count - 1);
        }

        /// <summary>The account's last opponents, newest first. Call under Gate.</summary>
        public IReadOnlyList<string> RecentOpponents(string accountId)
            => _recentOpponents.TryGetValue(accountId, out var l) ? l : (IReadOnlyList<string>)Array.Empty<string>();
    }
}
