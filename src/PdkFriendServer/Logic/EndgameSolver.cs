/*
 * Chooses a play for a bot near the end of a hand by sampling. Solve lists the legal plays, plus a
 * pass when there is a play to beat. For each option it deals the unknown cards at random into the
 * two opponents' hands many times and plays each deal out with Simulate. Simulate is a recursive
 * greedy playout that reports whether this bot empties its hand before either opponent. The option
 * with the most winning deals is returned, and null comes back when the position is outside the
 * limits or no option exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameFix.PaoDeKuaiF;
using GameMessage.PaoDeKuaiF;

namespace PdkFriendServer.Logic;

public static class EndgameSolver
{
    /*
     * 终局求解：手牌较少时，将未知牌池随机分配给两个对手，
     * 对每个候选出牌做多次采样模拟，返回胜场最多的出牌。
     */
    private const int MaxDepth = 30;

    public static PlayOutCardPdkF? Solve(TCardInfoPdkF[] hand, PdkBotView view, CardTracker tracker, Random rng)
    {
        // 终局求解：手牌数<=5 且 未知牌<=15 时求解
        if (hand.Length > 5 || tracker.UnknownCount(hand) > 15)
            return null;

        int me = view.MyPos;
        // need1 is read at index me % 3 and sizes sim1, which plays as simulation seat 0. need2 is
        // read at (me + 1) % 3 and sizes sim2.
        int nextIdx = me % 3;
        int afterNextIdx = (me + 1) % 3;

        int need1 = view.ShenYuCard[nextIdx];
        int need2 = view.ShenYuCard[afterNextIdx];

        var pool = GeneratePool(hand, tracker);
        // Both opponent hands are dealt from this pool without overlap, so it must hold their
        // combined count. Leftover cards go to no one.
        if (pool.Count < need1 + need2)
            return null;

        // A GameNum of zero or less means there is nothing to beat, so no pass option is added.
        bool mustPlay = view.MaxPlayCard.GameNum <= 0;

        var tipsList = PdkCardAlgorithm.GetTipCard(view.MaxPlayCard, hand,
            null, view.Rule.AAAIsZhaDan, false) ?? new List<List<TCardInfoPdkF>>();

        var opts = new List<List<TCardInfoPdkF>>();
        foreach (var t in tipsList) opts.Add(t);
        if (!mustPlay)
            opts.Add(new List<TCardInfoPdkF>());

        if (opts.Count == 0) return null;

        // Sampling is capped at 100 deals and at the number of distinct deals; a pool of 5 dealt
        // two to each opponent gives 10 * 3 = 30 runs.
        int simPerOpt = Math.Min(100, ComputeCombinations(pool.Count, need1) * ComputeCombinations(pool.Count - need1, need2));
        var bestTip = opts[0];
        int bestWins = -1;

        foreach (var tip in opts)
        {
            int wins = 0;
            // Only cards with GameState 1 count as still held. The option's cards are then removed
            // by ID.
            var myRest = hand.Where(c => c.GameState == 1).ToList();
            if (tip.Count > 0) foreach (var c in tip) myRest.RemoveAll(h => h.ID == c.ID);
            // An option that empties the hand wins at once, so it is taken without sampling the
            // remaining options.
            if (myRest.Count == 0) { bestTip = tip; break; }

            for (int simIdx = 0; simIdx < simPerOpt; simIdx++)
            {
                // Each run shuffles a fresh copy, so deals are drawn independently and may repeat.
                var shuffled = new List<TCardInfoPdkF>(pool);
                Shuffle(shuffled, rng);

                var sim1 = shuffled.Take(need1).ToList();
                var sim2 = shuffled.Skip(need1).Take(need2).ToList();

                PlayOutCardPdkF sMax;
                int sMaxPos;
                if (tip.Count == 0)
                {
                    // A copy keeps the simulation from sharing the view's object. Simulation seats
                    // are relative: 0 the seat after mine, 1 the one after it, 2 this bot.
                    sMax = Clone(view.MaxPlayCard);
                    // With me = 1, a Pos of 2 maps to 0 and 3 maps to 1. A Pos of 0 or less is
                    // treated as held by this bot.
                    sMaxPos = view.MaxPlayCard.Pos <= 0 ? 2 : (view.MaxPlayCard.Pos - me + 2) % 3;
                }
                else
                {
                    sMax = new PlayOutCardPdkF { GameNum = tip[0].GameNum, Type = IsmctsBot.InferType(tip), Ids = tip.Select(c => c.ID).ToArray() };
                    sMaxPos = 2;
                }

                // The seat after mine acts first.
                if (Simulate(sim1, sim2, new List<TCardInfoPdkF>(myRest), 0, sMax, sMaxPos, 0))
                    wins++;
            }

            // The strict comparison keeps the earliest option among ties. Starting bestWins at -1
            // lets the first option win even with zero wins.
            if (wins > bestWins)
            {
                bestWins = wins;
                bestTip = tip;
            }
        }

        if (bestTip.Count == 0)
            return new PlayOutCardPdkF { Pos = (byte)me, Type = CardType1.Pass };

        return new PlayOutCardPdkF
        {
            Pos = (byte)me,
            GameNum = bestTip[0].GameNum,
            Ids = bestTip.Select(c => c.ID).ToArray(),
            Type = IsmctsBot.InferType(bestTip)
        };
    }

    private static bool Simulate(List<TCardInfoPdkF> h1, List<TCardInfoPdkF> h2, List<TCardInfoPdkF> myHand,
        int current, PlayOutCardPdkF maxPlay, int maxPlayer, int depth)
    {
        // At the cap, the run counts as a win when this bot holds no more cards than the shorter
        // opponent hand.
        if (depth > MaxDepth)
            return myHand.Count <= Math.Min(h1.Count, h2.Count);

        if (h1.Count == 0) return false;
        if (h2.Count == 0) return false;
        if (myHand.Count == 0) return true;

        var cur = current switch
        {
            0 => h1,
            1 => h2,
            _ => myHand
        };

        // A seat leads freely when it made the current top play, so both others passed, or when
        // there is nothing to beat.
        bool playingMyself = (maxPlayer == current) || maxPlay.GameNum <= 0;
        int nextPlayer = (current + 1) % 3;

        var compareMax = playingMyself ? new PlayOutCardPdkF() : maxPlay;
        var tips = PdkCardAlgorithm.GetTipCard(compareMax, cur.ToArray(), null, false, false);

        if (tips != null && tips.Count > 0)
        {
            // Every seat plays the last tip returned, and its cards are removed from the acting
            // hand in place.
            var tip = tips[tips.Count - 1];
            foreach (var c in tip) cur.RemoveAll(h => h.ID == c.ID);

            var newMax = new PlayOutCardPdkF
            {
                GameNum = tip[0].GameNum,
                Type = IsmctsBot.InferType(tip),
                Ids = tip.Select(c => c.ID).ToArray()
            };

            return Simulate(h1, h2, myHand, nextPlayer, newMax, current, depth + 1);
        }
        else
        {
            // A pass keeps the play to beat. A leading seat with no tip stays recorded as the
            // holder.
            return Simulate(h1, h2, myHand, nextPlayer, maxPlay, playingMyself ? current : maxPlayer, depth + 1);
        }
    }

    private static List<TCardInfoPdkF> GeneratePool(TCardInfoPdkF[] hand, CardTracker tracker)
    {
        return tracker.GetUnknownPool(hand);
    }

    private static int ComputeCombinations(int n, int k)
    {
        // Multiplicative binomial where each step stays whole: C(5,2) runs 5, then 5 * 4 / 2 = 10.
        // Clamping to 100 keeps the product in Solve small.
        if (k > n) return 0;
        long result = 1;
        for (int i = 1; i <= k; i++)
            result = result * (n - i + 1) / i;
        return (int)Math.Min(result, 100);
    }

    private static void Shuffle<T>(List<T> l, Random rng)
    {
        // Fisher–Yates shuffle in place, drawing j from 0 through i.
        for (int i = l.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (l[i], l[j]) = (l[j], l[i]);
        }
    }

    /// <summary>
    /// Ids is copied into a new array, so the simulation's top play shares no array with the view.
    /// </summary>
    private static PlayOutCardPdkF Clone(PlayOutCardPdkF s) => new()
    {
        Pos = s.Pos,
        GameNum = s.GameNum,
        Type = s.Type,
        Ids = s.Ids?.ToArray()
    };
}
