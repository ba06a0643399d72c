using GameMessage;
using GameMessage.PaoDeKuaiF;

namespace GameFix.Poker
{
    /// <summary>
    /// Card helpers behind the rules: what a selection of cards is, and the searches that list the
    /// plays beating a play on the table. Ranks are GameNum (3..13, ace 14, two 16); a straight, a
    /// run of pairs and a plane use ranks 3..14 only. Each search lists its groups in the order of
    /// the cards it is given, and the cards of a group from the lowest rank up.
    /// </summary>
    public static class PokerLogic
    {
        /// <summary>The highest rank a straight, a run of pairs or a plane may reach (the ace).</summary>
        private const int MaxRunRank = 14;

        public class XY
        {
            public int x;
            public int y;
        }

        /// <summary>Replaces cards by a new array sorted from the lowest rank to the highest.</summary>
        public static void SortCardByGameNum<T>(ref T[] cards) where T : ICardInfo
        {
            cards = cards.OrderBy(c => c.GameNum).ToArray();
        }

        public static bool IsDuiZi<T>(T[] cards) where T : ICardInfo
        {
            return cards != null && cards.Length == 2 && cards[0].GameNum == cards[1].GameNum;
        }

        /// <summary>Five or more cards, one of each rank, the ranks consecutive.</summary>
        public static bool IsShunzi<T>(T[] cards) where T : ICardInfo
        {
            if (cards == null || cards.Length < 5) return false;
            var groups = GroupByRank(cards);
            return groups.Count == cards.Length && IsRun(groups.Select(g => (int)g[0].GameNum));
        }

        /// <summary>Two or more pairs of consecutive ranks, each rank exactly twice.</summary>
        public static bool IsLianDui<T>(T[] cards) where T : ICardInfo
        {
            if (cards == null || cards.Length < 4) return false;
            var groups = GroupByRank(cards);
            return groups.All(g => g.Count == 2) && IsRun(groups.Select(g => (int)g[0].GameNum));
        }

        /// <summary>
        /// A rank held three times with two other cards; when the play empties the hand (paiBuGou)
        /// one other card will do. rank is the triple's rank.
        /// </summary>
        public static bool IsSanDaiEr<T>(T[] cards, bool paiBuGou, ref byte rank) where T : ICardInfo
        {
            if (cards == null || !(cards.Length == 5 || (paiBuGou && cards.Length == 4))) return false;
            var triple = GroupByRank(cards).FirstOrDefault(g => g.Count == 3);
            if (triple == null) return false;
            rank = triple[0].GameNum;
            return true;
        }

        /// <summary>
        /// Two or more consecutive ranks held three times, with two other cards for each triple
        /// (daiPai) or none; fewer other cards only when the play empties the hand (paiBuGou).
        /// rank is the lowest triple's rank.
        /// </summary>
        public static bool IsFeiJi<T>(T[] cards, bool paiBuGou, bool daiPai, ref byte rank) where T : ICardInfo
        {
            if (cards == null) return false;
            var triples = TripleRanks(cards);
            for (int len = triples.Count; len >= 2; len--)
            {
                for (int i = triples.Count - len; i >= 0; i--)
                {
                    var run = triples.GetRange(i, len);
                    if (!IsRun(run)) continue;
                    int kickers = cards.Length - 3 * len;
                    bool fits = daiPai
                        ? kickers == 2 * len || (paiBuGou && kickers >= 0 && kickers < 2 * len)
                        : kickers == 0;
                    if (fits)
                    {
                        rank = (byte)run[0];
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Every card of each rank held four times, one flat list; true when there is one.</summary>
        public static bool GetPlayZhaDan<T>(T[] cards, ref List<T> bombCards) where T : ICardInfo
        {
            GetPlayZhaDans(cards, out var bombs);
            bombCards = bombs.SelectMany(b => b).ToList();
            return bombCards.Count > 0;
        }

        /// <summary>Every rank held four times, one group a bomb; true when there is one.</summary>
        public static bool GetPlayZhaDans<T>(T[] cards, out List<List<T>> bombs) where T : ICardInfo
        {
            bombs = cards == null ? new List<List<T>>() : GroupByRank(cards).Where(g => g.Count >= 4).ToList();
            return bombs.Count > 0;
        }

        /// <summary>The cards above the single on the table; without split only ranks held once.</summary>
        public static List<T> GetDanZhang<T>(PlayOutCardPdkF outCard, T[] cards, bool split = false) where T : ICardInfo
        {
            if (!HasIds(outCard) || cards == null) return new List<T>();
            return GroupByRank(cards)
                .Where(g => g[0].GameNum > outCard.GameNum && (split || g.Count == 1))
                .SelectMany(g => g)
                .ToList();
        }

        /// <summary>
        /// One group of count cards for each rank above the play on the table held at least count
        /// times; without split only ranks held exactly count times.
        /// </summary>
        public static List<List<T>> GetCountCard<T>(PlayOutCardPdkF outCard, T[] cards, int count, bool split = true) where T : ICardInfo
        {
            if (!HasIds(outCard) || cards == null) return new List<List<T>>();
            return GroupByRank(cards)
                .Where(g => g[0].GameNum > outCard.GameNum && (split ? g.Count >= count : g.Count == count))
                .Select(g => g.Take(count).ToList())
                .ToList();
        }

        /// <summary>Every straight as long as the one on the table, starting above it.</summary>
        public static List<List<T>> GetShunZi<T>(PlayOutCardPdkF outCard, T[] cards) where T : ICardInfo
        {
            if (!HasIds(outCard)) return new List<List<T>>();
            return Runs(cards, 1, outCard.Ids.Length, outCard.GameNum);
        }

        /// <summary>Every straight of five or more cards the cards can make.</summary>
        public static List<List<T>> GetShunZi<T>(T[] cards) where T : ICardInfo
        {
            var result = new List<List<T>>();
            for (int len = 5; len <= MaxRunRank - 2; len++)
            {
                result.AddRange(Runs(cards, 1, len, 0));
            }
            return result;
        }

        /// <summary>
        /// Runs of count cards a rank (2 pairs, 3 triples without kickers) over as many ranks as the
        /// play on the table, starting above it. A plane's triple count is read from its cards in
        /// maxShouPai, the hand that played it, or taken as five cards a triple without it.
        /// </summary>
        public static List<List<T>> GetLianCount<T>(PlayOutCardPdkF outCard, T[] cards, int count, T[] maxShouPai = null) where T : ICardInfo
        {
            if (!HasIds(outCard)) return new List<List<T>>();
            int length = count != 3
                ? outCard.Ids.Length / count
                : maxShouPai != null ? GetFeiJiCount(GetCardByIds(maxShouPai, outCard.Ids)) : outCard.Ids.Length / 5;
            return Runs(cards, count, length, outCard.GameNum);
        }

        /// <summary>True when an id is listed twice.</summary>
        public static bool CheckSameId(byte[] ids)
        {
            return ids != null && ids.Distinct().Count() != ids.Length;
        }

        /// <summary>The cards whose ids are listed.</summary>
        public static T[] GetCardByIds<T>(T[] cards, byte[] ids) where T : ICardInfo
        {
            if (cards == null || ids == null) return Array.Empty<T>();
            return cards.Where(c => ids.Contains(c.ID)).ToArray();
        }

        /// <summary>How many ranks the longest run of consecutive triples has.</summary>
        public static int GetFeiJiCount<T>(T[] cards) where T : ICardInfo
        {
            if (cards == null) return 0;
            int best = 0, len = 0, prev = 0;
            foreach (int r in TripleRanks(cards))
            {
                len = r == prev + 1 ? len + 1 : 1;
                best = Math.Max(best, len);
                prev = r;
            }
            return best;
        }

        private static bool HasIds(PlayOutCardPdkF outCard) => outCard.Ids != null && outCard.Ids.Length > 0;

        /// <summary>The cards by rank, ranks in the order they first appear.</summary>
        private static List<List<T>> GroupByRank<T>(IEnumerable<T> cards) where T : ICardInfo
        {
            return cards.GroupBy(c => c.GameNum).Select(g => g.ToList()).ToList();
        }

        /// <summary>The ranks up to the ace held three times or more, from the lowest.</summary>
        private static List<int> TripleRanks<T>(T[] cards) where T : ICardInfo
        {
            return GroupByRank(cards).Where(g => g.Count >= 3 && g[0].GameNum <= MaxRunRank)
                .Select(g => (int)g[0].GameNum).OrderBy(r => r).ToList();
        }

        /// <summary>Distinct ranks (as every caller passes) up to the ace with no gap between them.</summary>
        private static bool IsRun(IEnumerable<int> ranks)
        {
            var list = ranks.ToList();
            return list.Count > 0 && list.Max() <= MaxRunRank && list.Max() - list.Min() == list.Count - 1;
        }

        /// <summary>
        /// Every run of perRank cards a rank over length consecutive ranks whose lowest rank is above
        /// above, listed in the order the lowest rank first appears in cards.
        /// </summary>
        private static List<List<T>> Runs<T>(T[] cards, int perRank, int length, int above) where T : ICardInfo
        {
            var result = new List<List<T>>();
            if (cards == null || length <= 0) return result;
            var groups = GroupByRank(cards).Where(g => g.Count >= perRank && g[0].GameNum <= MaxRunRank).ToList();
            var byRank = groups.ToDictionary(g => (int)g[0].GameNum);
            foreach (var g in groups)
            {
                int low = g[0].GameNum;
                if (low <= above) continue;
                var run = new List<T>();
                for (int r = low; r < low + length && byRank.TryGetValue(r, out var cardsOfRank); r++)
                {
                    run.AddRange(cardsOfRank.Take(perRank));
                }
                if (run.Count == perRank * length) result.Add(run);
            }
            return result;
        }
    }
}
