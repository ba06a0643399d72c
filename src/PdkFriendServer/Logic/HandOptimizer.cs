/*
 * Estimates how few plays a hand can be emptied in and suggests a way to group it. Cards whose
 * GameState is 1 are counted by GameNum into a rank-to-count map. A memoized recursive search over
 * that map tries each combination it knows and keeps the smallest play count. Analyze then runs a
 * separate greedy pass that picks the largest combination as a text tag, parses the tag back to
 * remove its cards, and lists the leftovers as singles. PlayEfficiency compares the search result
 * before and after the played card IDs are removed, and HandAnalysis turns the count into a score
 * and a summary string.
 */
using GameMessage.PaoDeKuaiF;

namespace PdkFriendServer.Logic;

/// <summary>
/// 手牌优化器：最少出牌轮数 + 组合建议
/// </summary>
public static class HandOptimizer
{
    /// <summary>
    /// 计算手牌最少需要几轮出完
    /// </summary>
    public static int MinPlays(TCardInfoPdkF[] hand)
    {
        // Cards not in GameState 1 are dropped by ToCounts, so a hand holding only such cards also
        // gives 0.
        if (hand == null || hand.Length == 0) return 0;
        // 对牌面（gameState=1）按 gameNum 分桶
        var counts = ToCounts(hand);
        // Each call starts with an empty memo, so no results carry over between calls.
        return MinPlaysImpl(counts, new Dictionary<string, int>());
    }

    /// <summary>
    /// 完整分析：最少步数 + 最优组合方案
    /// </summary>
    public static HandAnalysis Analyze(TCardInfoPdkF[] hand)
    {
        var counts = ToCounts(hand);
        int min = MinPlaysImpl(counts, new Dictionary<string, int>());
        // The greedy grouping is built on its own and never attaches kickers, so its number of
        // groups can differ from min.
        var groups = FindOptimalGroups(counts, min);
        // TotalCards is the full array length, so it also counts cards that are not in GameState
        // 1.
        return new HandAnalysis
        {
            MinPlays = min,
            OptimalGroups = groups,
            TotalCards = hand.Length,
        };
    }

    /// <summary>
    /// 出牌后评估效率：出牌后手牌减少的轮数 = 这次出牌节省的步数
    /// </summary>
    public static double PlayEfficiency(TCardInfoPdkF[] hand, PlayOutCardPdkF play)
    {
        if (play.Ids == null || play.Ids.Length == 0) return 0;
        int before = MinPlays(hand);
        // RemovePlayed keeps only GameState 1 cards whose ID is not in play.Ids.
        var after = RemovePlayed(hand, play);
        if (after.Length == 0) return 1.0; // 出完了
        int afterMin = MinPlays(after);
        // 效率 = (之前 - 之后) / 之前，出了关键牌则高
        if (before == 0) return 0.5;
        // Example: 5 plays before and 3 after gives 1 - 3/5 = 0.4, and a play that leaves the
        // minimum unchanged scores 0.
        return 1.0 - (double)afterMin / before;
    }

    // ==================== 核心算法 ====================

    private static int MinPlaysImpl(Dictionary<int, int> counts, Dictionary<string, int> memo)
    {
        // Each branch changes counts in place and restores it afterwards. CountsToKey sorts by
        // rank, so the same multiset gives the same key whatever order keys were re-added in.
        string key = CountsToKey(counts);
        if (memo.TryGetValue(key, out int cached)) return cached;

        int n = counts.Values.Sum();
        if (n == 0) { memo[key] = 0; return 0; }
        if (n == 1) { memo[key] = 1; return 1; }

        // Playing every card alone takes n rounds, so n is an upper bound for the search.
        int min = n; // 上界

        // ---- 四带：4张 + 2张（或3张）→ 一轮 ----
        foreach (var kv in counts.Where(c => c.Value >= 4).ToList())
        {
            // The loop walks a ToList snapshot because ModifyCount removes and re-adds keys during
            // the loop, which live enumeration of the dictionary would not allow.
            int gn = kv.Key;
            ModifyCount(counts, gn, -4);
            min = Math.Min(min, 1 + MinPlaysImpl(counts, memo));
            // 带两张单牌
            var ks = FindKickers(counts, 2);
            if (ks != null)
            {
                foreach (int k in ks) ModifyCount(counts, k, -1);
                min = Math.Min(min, 1 + MinPlaysImpl(counts, memo));
                foreach (int k in ks) ModifyCount(counts, k, 1);
            }
            // 带三张
            var kp = FindKickers(counts, 3);
            if (kp != null)
            {
                foreach (int k in kp) ModifyCount(counts, k, -1);
                min = Math.Min(min, 1 + MinPlaysImpl(counts, memo));
                foreach (int k in kp) ModifyCount(counts, k, 1);
            }
            // Putting the four back lets later branches and the caller see the map unchanged.
            ModifyCount(counts, gn, 4);
        }

        // ---- 飞机带翅膀：三连 + 单牌 → 一轮 ----
        var triples = counts.Where(c => c.Value >= 3).Select(c => c.Key).OrderBy(r => r).ToList();
        // Every run of two or more consecutive triple ranks is tried, with no length limit;
        // triples at 5, 6, 7 give runs 5-6, 6-7 and 5-7. Each run is tried bare and with two
        // kicker cards per triple.
        for (int len = 2; len <= triples.Count; len++)
        {
            for (int i = 0; i <= triples.Count - len; i++)
            {
                if (!IsConsecutive(triples, i, len)) continue;
                var ranks = triples.Skip(i).Take(len).ToList();
                foreach (int r in ranks) ModifyCount(counts, r, -3);
                min = Math.Min(min, 1 + MinPlaysImpl(counts, memo));
                // 飞机带翅膀
                var kpW = FindKickers(counts, len * 2);
                if (kpW != null)
                {
                    foreach (int k in kpW) ModifyCount(counts, k, -1);
                    min = Math.Min(min, 1 + MinPlaysImpl(counts, memo));
                    foreach (int k in kpW) ModifyCount(counts, k, 1);
                }
                foreach (int r in ranks) ModifyCount(counts, r, 3);
            }
        }

        // ---- 三张带二 ----
        foreach (var kv in counts.Where(c => c.Value >= 3).ToList())
        {
            int gn = kv.Key;
            ModifyCount(counts, gn, -3);
            min = Math.Min(min, 1 + MinPlaysImpl(counts, memo));
            var kp = FindKickers(counts, 2);
            if (kp != null)
            {
                foreach (int k in kp) ModifyCount(counts, k, -1);
                min = Math.Min(min, 1 + MinPlaysImpl(counts, memo));
                foreach (int k in kp) ModifyCount(counts, k, 1);
            }
            ModifyCount(counts, gn, 3);
        }

        // ---- 顺子 ----
        foreach (int startGn in StraightRanks)
        {
            // Lengths go from all twelve straight ranks down to five, and the endIdx check skips
            // lengths that pass 14. Start 10 sits at index 7, so only length 5 fits.
            for (int len = StraightRanks.Length; len >= 5; len--)
            {
                int endIdx = Array.IndexOf(StraightRanks, startGn) + len - 1;
                if (endIdx >= StraightRanks.Length) continue;
                var ranks = StraightRanks.Skip(Array.IndexOf(StraightRanks, startGn)).Take(len).ToList();
                // Ranks outside StraightRanks, such as 16, never join a straight.
                if (ranks.All(r => counts.GetValueOrDefault(r, 0) >= 1))
                {
                    foreach (int r in ranks) ModifyCount(counts, r, -1);
                    min = Math.Min(min, 1 + MinPlaysImpl(counts, memo));
                    foreach (int r in ranks) ModifyCount(counts, r, 1);
                }
            }
        }

        // ---- 连对 ----
        var pairs = counts.Where(c => c.Value >= 2).Select(c => c.Key).OrderBy(r => r).ToList();
        // A pair run needs at least three consecutive pair ranks.
        for (int len = 3; len <= pairs.Count; len++)
        {
            for (int i = 0; i <= pairs.Count - len; i++)
            {
                if (!IsConsecutive(pairs, i, len)) continue;
                var ranks = pairs.Skip(i).Take(len).ToList();
                foreach (int r in ranks) ModifyCount(counts, r, -2);
                min = Math.Min(min, 1 + MinPlaysImpl(counts, memo));
                foreach (int r in ranks) ModifyCount(counts, r, 2);
            }
        }

        // ---- 对子 ----
        foreach (var kv in counts.Where(c => c.Value >= 2).ToList())
        {
            int gn = kv.Key;
            ModifyCount(counts, gn, -2);
            min = Math.Min(min, 1 + MinPlaysImpl(counts, memo));
            ModifyCount(counts, gn, 2);
        }

        // ---- 单张 ----
        int idx = counts.First(c => c.Value >= 1).Key;
        // Only one single is tried: the first rank in dictionary order. One exists here because n
        // is at least 2 and emptied ranks are removed from the map.
        ModifyCount(counts, idx, -1);
        min = Math.Min(min, 1 + MinPlaysImpl(counts, memo));
        ModifyCount(counts, idx, 1);

        // The best value is stored under the key of the map as it was on entry, since every branch
        // has been undone by now.
        memo[key] = min;
        return min;
    }

    /// <summary>
    /// 找最优解中的具体步骤
    /// </summary>
    private static List<string> FindOptimalGroups(Dictionary<int, int> counts, int minPlays)
    {
        // remaining is a copy, so the caller's map is left as it was.
        var result = new List<string>();

        // 用贪心近似最优分组顺序，每次选能消耗最多牌的
        var remaining = new Dictionary<int, int>(counts);
        while (remaining.Sum(c => c.Value) > 0)
        {
            string? best = null;
            int bestScore = 0;
            foreach (var tag in EnumerateGroups(remaining))
            {
                int score = CardCount(tag);
                // The comparison is strict, so ties go to the tag that EnumerateGroups yields
                // first. A bomb beats a triple, but a five-card straight beats a bomb.
                if (score > bestScore) { bestScore = score; best = tag; }
            }
            // No tag means every leftover rank holds a single card, and these are added as singles
            // below.
            if (best == null) break;
            result.Add(best);
            int beforeSum = remaining.Values.Sum();
            ApplyGroup(remaining, best);
            // A tag that removes nothing stops the loop, and the rest is listed as singles.
            if (remaining.Values.Sum() == beforeSum) break;
        }

        // 补上单张
        foreach (var kv in remaining.Where(c => c.Value > 0))
            for (int i = 0; i < kv.Value; i++)
                result.Add("单张" + GameNumToString(kv.Key));

        return result;
    }

    /// <summary>
    /// 枚举所有可能的牌型组合
    /// </summary>
    private static IEnumerable<string> EnumerateGroups(Dictionary<int, int> counts)
    {
        // 炸弹
        foreach (var kv in counts.Where(c => c.Value >= 4).ToList()) yield return "炸弹" + GameNumToString(kv.Key);
        // 飞机
        var triples = counts.Where(c => c.Value >= 3).Select(c => c.Key).OrderBy(r => r).ToList();
        // Plane runs are listed longest first, up to four triples. The tag holds the triple count
        // and the lowest rank, e.g. "飞机2组5".
        for (int len = Math.Min(triples.Count, 4); len >= 2; len--)
            for (int i = 0; i <= triples.Count - len; i++)
                if (IsConsecutive(triples, i, len)) yield return $"飞机{len}组{GameNumToString(triples[i])}";
        // 三张
        foreach (var kv in counts.Where(c => c.Value >= 3).ToList()) yield return "三张" + GameNumToString(kv.Key);
        // 顺子
        if (counts.Sum(c => c.Value) >= 5)
            for (int len = 12; len >= 5; len--)
                for (int i = 0; i <= StraightRanks.Length - len; i++)
                {
                    // Straights are listed longest first, one tag for each starting rank, naming
                    // the length and lowest rank.
                    var ranks = StraightRanks.Skip(i).Take(len).ToList();
                    if (ranks.All(r => counts.GetValueOrDefault(r, 0) >= 1)) yield return $"顺子{len}张{GameNumToString(ranks[0])}";
                }
        // 连对
        var pairs = counts.Where(c => c.Value >= 2).Select(c => c.Key).OrderBy(r => r).ToList();
        // Pair runs are listed longest first, up to six pairs.
        for (int len = Math.Min(pairs.Count, 6); len >= 3; len--)
            for (int i = 0; i <= pairs.Count - len; i++)
                if (IsConsecutive(pairs, i, len)) yield return $"连对{len}对{GameNumToString(pairs[i])}";
        // 对子
        foreach (var kv in counts.Where(c => c.Value >= 2).ToList()) yield return "对子" + GameNumToString(kv.Key);
    }

    // ==================== 辅助 ====================

    private static Dictionary<int, int> ToCounts(TCardInfoPdkF[] hand)
    {
        var d = new Dictionary<int, int>();
        // Only cards with GameState 1 are counted.
        foreach (var c in hand.Where(c => c.GameState == 1))
        {
            int gn = c.GameNum;
            d[gn] = d.GetValueOrDefault(gn) + 1;
        }
        return d;
    }

    private static string CountsToKey(Dictionary<int, int> counts)
    {
        var parts = counts.Where(c => c.Value > 0).OrderBy(c => c.Key).Select(c => $"{c.Key}:{c.Value}");
        return string.Join(",", parts);
    }

    private static void ModifyCount(Dictionary<int, int> counts, int rank, int delta)
    {
        if (!counts.ContainsKey(rank)) counts[rank] = 0;
        counts[rank] += delta;
        // Ranks that drop to zero or below are removed, so the map holds only positive counts for
        // the key builder, the single pick and the snapshot loops.
        if (counts[rank] <= 0) counts.Remove(rank);
    }

    /// <summary>
    /// 找 needed 张最小单牌作翅膀（不含2）
    /// </summary>
    private static List<int>? FindKickers(Dictionary<int, int> counts, int needed)
    {
        var pool = new List<int>();
        // Rank 16 is never used as a kicker. Ranks are taken lowest first and several copies of
        // one rank may be used: with {3:1, 5:2}, needed 3 gives [3,5,5], and needed 4 gives null.
        var singles = counts.Where(c => c.Key != 16 && c.Value >= 1).OrderBy(c => c.Key).Select(c => c.Key);
        foreach (int gn in singles)
        {
            for (int i = 0, take = Math.Min(counts[gn], needed - pool.Count); i < take; i++) pool.Add(gn);
            if (pool.Count >= needed) break;
        }
        return pool.Count >= needed ? pool : null;
    }
    private static bool IsConsecutive(List<int> ranks, int start, int len)
    {
        // The lists passed in are sorted and distinct, so each neighbour must be exactly one
        // higher: 9,10,11 passes and 9,11 fails.
        for (int i = 1; i < len; i++)
            if (ranks[start + i] != ranks[start + i - 1] + 1) return false;
        return true;
    }

    private static TCardInfoPdkF[] RemovePlayed(TCardInfoPdkF[] hand, PlayOutCardPdkF play)
    {
        if (play.Ids == null) return hand;
        var ids = new HashSet<byte>(play.Ids);
        return hand.Where(c => c.GameState == 1 && !ids.Contains(c.ID)).ToArray();
    }

    /// <summary>
    /// Rank 16 is left out, so it never appears in a straight.
    /// </summary>
    private static readonly int[] StraightRanks = { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 };

    private static int CardCount(string group)
    {
        if (group.StartsWith("炸弹")) return 4;
        // The triple count is the single digit at index 2, which is enough because EnumerateGroups
        // stops planes at four triples.
        if (group.StartsWith("飞机") && group.Contains("组")) return int.Parse(group.Substring(2, 1)) * 3;
        if (group.StartsWith("三张")) return 3;
        // "顺子7张9" reads the 7 between the prefix and 张.
        if (group.StartsWith("顺子")) return int.Parse(group.Substring(2, group.IndexOf("张") - 2));
        // The search for 对 starts at index 2 to skip the one in the prefix, so "连对4对J" gives 4
        // pairs, which is 8 cards.
        if (group.StartsWith("连对")) return int.Parse(group.Substring(2, group.IndexOf("对", 2) - 2)) * 2;
        if (group.StartsWith("对子")) return 2;
        return 1;
    }

    private static void ApplyGroup(Dictionary<int, int> counts, string group)
    {
        if (group.StartsWith("炸弹") && group.Length > 2) { int gn = ParseGameNum(group.Substring(2)); if (counts.ContainsKey(gn)) counts[gn] -= Math.Min(4, counts[gn]); }
        else if (group.StartsWith("对子") && group.Length > 2) { int gn = ParseGameNum(group.Substring(2)); if (counts.ContainsKey(gn)) counts[gn] -= Math.Min(2, counts[gn]); }
        else if (group.StartsWith("三张") && group.Length > 2) { int gn = ParseGameNum(group.Substring(2)); if (counts.ContainsKey(gn)) counts[gn] -= Math.Min(3, counts[gn]); }
        else if (group.StartsWith("飞机") || group.StartsWith("顺子") || group.StartsWith("连对"))
        {
            // A run's tag ends with its lowest rank; each of its ranks gives the same number of
            // cards.
            int each = group.StartsWith("飞机") ? 3 : group.StartsWith("连对") ? 2 : 1;
            // IndexOfAny also starts at index 2 to pass over the 对 in 连对. "连对3对5" gives start 5
            // and takes two cards each from 5, 6 and 7.
            int start = ParseGameNum(group.Substring(group.IndexOfAny(new[] { '组', '张', '对' }, 2) + 1));
            // Ranks are walked from start through StraightRanks, so a start outside that array
            // removes nothing.
            foreach (int r in StraightRanks.SkipWhile(r => r != start).Take(CardCount(group) / each)) counts[r] -= each;
        }
        // Removing ranks that reach zero keeps EnumerateGroups and the running total working on
        // positive counts only.
        CleanupCounts(counts);
    }
    private static void CleanupCounts(Dictionary<int, int> counts) { foreach (int k in counts.Where(c => c.Value <= 0).Select(c => c.Key).ToList()) counts.Remove(k); }

    /// <summary>
    /// Text it does not recognise parses to 0.
    /// </summary>
    private static int ParseGameNum(string s) => s switch { "A" or "a" => 14, "2" => 16, "J" or "j" => 11, "Q" or "q" => 12, "K" or "k" => 13, _ => int.TryParse(s, out int v) ? v : 0 };
    /// <summary>
    /// This reverses ParseGameNum for the face ranks, with 16 shown as "2".
    /// </summary>
    private static string GameNumToString(int gn) => gn switch { 14 => "A", 16 => "2", 11 => "J", 12 => "Q", 13 => "K", _ => gn.ToString() };
}

/// <summary>
/// 手牌分析结果
/// </summary>
public class HandAnalysis
{
    /// <summary>最少几轮出完</summary>
    public int MinPlays { get; set; }
    /// <summary>最优组合方案</summary>
    public List<string>? OptimalGroups { get; set; }
    /// <summary>总牌数</summary>
    public int TotalCards { get; set; }

    /// <summary>
    /// 效率分 (0~1)：1=最优，0=最差
    /// </summary>
    public double EfficiencyScore => TotalCards > 0 ? (double)(TotalCards - MinPlays) / TotalCards : 0;

    public override string ToString()
    {
        string groups = OptimalGroups != null ? string.Join(" → ", OptimalGroups) : "N/A";
        // EfficiencyScore is (TotalCards - MinPlays) / TotalCards, so 16 cards in 5 plays gives
        // 11/16, about 0.69, which P0 shows as a whole percentage.
        return $"最少{MinPlays}轮出完 (效率{EfficiencyScore:P0}) [{groups}]";
    }
}
