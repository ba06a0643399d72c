using GameMessage;
using GameMessage.PaoDeKuaiF;

namespace PdkFriendServer.Logic
{
    /// <summary>
    /// Detects if a player can win regardless of who leads / what's played.
    /// Returns the exact play sequence if lockable, null if not.
    /// Checks bombs, pairs, triples, triple + two, single straights and singles.
    /// </summary>
    public static class LockDetector
    {
        /// <summary>
        /// Check if a hand is lockable. Returns the sequence of plays if so.
        /// Only checks if hand size <= 8.
        /// </summary>
        public static List<PlayOutCardPdkF>? FindLockSequence(
            TCardInfoPdkF[] hand,
            CardTracker tracker,
            int pos)
        {
            // Hands over eight cards, or an empty hand, are not searched at all; null here means
            // "not checked", the same value as "not lockable".
            if (hand.Length > 8 || hand.Length == 0)
                return null;

            var sequence = new List<PlayOutCardPdkF>();
            // Only cards whose GameState is 1 are planned; the full array still goes to the
            // tracker as fullHand for every beat check.
            var remaining = hand.Where(c => c.GameState == 1).ToList();

            // Greedy: find an unbeatable play until hand is empty
            while (remaining.Count > 0 && sequence.Count < 10)
            {
                // Each pass commits to the best-scoring unbeatable play with no backtracking, so a
                // hand that only locks in some other order is reported as not lockable.
                var play = FindUnbeatablePlay(remaining, tracker, hand);
                // Null is returned as soon as a step has no unbeatable play.
                if (play == null) return null; // can't find unbeatable - not lockable

                var p = play.Value;
                // Remove played cards from remaining
                if (p.Ids != null)
                {
                    // Cards are removed by ID, so a play with duplicate IDs, or IDs not in the
                    // hand, removes fewer cards than it lists.
                    foreach (var id in p.Ids)
                        remaining.RemoveAll(c => c.ID == id);
                }
                sequence.Add(p);
            }

            // The loop also stops after ten plays, so a hand that is not yet empty then returns
            // null rather than a partial sequence.
            return remaining.Count == 0 ? sequence : null;
        }

        /// <summary>
        /// Quick check if a hand is lockable at all.
        /// </summary>
        public static bool IsLocked(TCardInfoPdkF[] hand, CardTracker tracker)
        {
            // The pos argument is not read by FindLockSequence, so the 1 passed here has no
            // effect.
            return FindLockSequence(hand, tracker, 1) != null;
        }

        // ==================== Find one unbeatable play ====================

        private static PlayOutCardPdkF? FindUnbeatablePlay(
            List<TCardInfoPdkF> hand, CardTracker tracker, TCardInfoPdkF[] fullHand)
        {
            // Scores order the candidates: bombs score 1000, straights len*10, pairs, triples and
            // triple-plus-two score rank*10 plus 2, 3 or 5, and a single scores its rank. For
            // example, a pair of 9s scores 92 and a straight of five scores 50.
            var candidates = new List<(PlayOutCardPdkF play, int score)>();

            // 1. Bombs (highest priority - can't be beaten by anything except higher bomb)
            var groups = hand.GroupBy(c => c.GameNum);
            foreach (var g in groups.Where(g => g.Count() >= 4))
            {
                // Only four cards of a rank make up the bomb, even if the group holds more.
                var cards = g.Take(4).ToList();
                var play = MakePlay(cards, CardType1.ZHADAN);
                if (!tracker.CanAnyoneBeat(fullHand, play))
                    candidates.Add((play, 1000));
            }

            // 2. Pairs with highest rank - hardest to beat
            foreach (var g in groups.Where(g => g.Count() >= 2))
            {
                var cards = g.Take(2).ToList();
                var play = MakePlay(cards, CardType1.DUI_ZI);
                if (!tracker.CanAnyoneBeat(fullHand, play))
                    candidates.Add((play, cards[0].GameNum * 10 + 2));
            }

            // 3. Triples
            foreach (var g in groups.Where(g => g.Count() >= 3))
            {
                var cards = g.Take(3).ToList();
                var play = MakePlay(cards, CardType1.ThreeAndNone);
                if (!tracker.CanAnyoneBeat(fullHand, play))
                    candidates.Add((play, cards[0].GameNum * 10 + 3));

                // Triple + two
                var kickers = hand.Where(c => c.GameNum != g.Key).Take(2).ToList();
                if (kickers.Count == 2)
                {
                    var combo = cards.Concat(kickers).ToList();
                    var withKickers = MakePlay(combo, CardType1.SAN_DAI_ER);
                    if (!tracker.CanAnyoneBeat(fullHand, withKickers))
                        candidates.Add((withKickers, combo[0].GameNum * 10 + 5));
                }
            }

            // 4. Longest unbeatable consecutive single straight
            var straight = FindLongestUnbeatableStraight(hand, tracker, fullHand);
            if (straight != null)
                candidates.Add(straight.Value);

            // 5. Single - only if unbeatable (rare)
            foreach (var single in hand.OrderByDescending(c => c.GameNum).Select(c => new List<TCardInfoPdkF> { c }))
            {
                var play = MakePlay(single, CardType1.DAN_ZHANG);
                if (!tracker.CanAnyoneBeat(fullHand, play))
                {
                    candidates.Add((play, single[0].GameNum));
                    break;
                }
            }

            if (candidates.Count == 0) return null;

            // Pick the unbeatable play with the highest score
            candidates.Sort((a, b) => b.score.CompareTo(a.score));
            return candidates[0].play;
        }

        /// <summary>
        /// Find the longest consecutive single straight that's unbeatable.
        /// </summary>
        private static (PlayOutCardPdkF play, int score)? FindLongestUnbeatableStraight(
            List<TCardInfoPdkF> hand, CardTracker tracker, TCardInfoPdkF[] fullHand)
        {
            // Get unique ranks in 3-14
            var ranks = hand.Select(c => (int)c.GameNum).Distinct()
                .Where(r => r >= 3 && r <= 14).OrderBy(r => r).ToList();

            // Try longest first
            for (int len = Math.Min(ranks.Count, 12); len >= 5; len--)
            {
                for (int start = 0; start <= ranks.Count - len; start++)
                {
                    // Check consecutive
                    if (!IsConsecutive(ranks, start, len)) continue;

                    // Build cards
                    var cards = ranks.Skip(start).Take(len)
                        .SelectMany(r => hand.Where(c => c.GameNum == r).Take(1))
                        .ToList();

                    var play = MakePlay(cards, CardType1.SHUN_ZI);
                    if (!tracker.CanAnyoneBeat(fullHand, play))
                        return (play, len * 10);
                }
            }
            return null;
        }

        private static bool IsConsecutive(List<int> ranks, int start, int len)
        {
            for (int i = 1; i < len; i++)
            {
                if (ranks[start + i] != ranks[start + i - 1] + 1) return false;
            }
            return true;
        }

        private static PlayOutCardPdkF MakePlay(List<TCardInfoPdkF> cards, CardType1 type)
        {
            return new PlayOutCardPdkF
            {
                GameNum = cards[0].GameNum,
                Ids = cards.Select(c => c.ID).ToArray(),
                Type = type,
            };
        }
    }
}
