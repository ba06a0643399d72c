/*
 * Decides whether to bid BaoZhuang and which cards to play by running many simulated games to the
 * end. Both decisions first refresh the CardTracker, whose pool of unseen cards is dealt at random
 * to the two opponents according to their remaining card counts. DecidePlay tries an exact endgame
 * solver and then a lock detector before sampling: each candidate move is scored by greedy
 * playouts in SimLoop, where every seat plays its largest available combination, and the root
 * node's BestChild chooses the move returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameMessage;
using GameMessage.PaoDeKuaiF;
using GameFix.PaoDeKuaiF;
using GameFix.Poker;

namespace PdkFriendServer.Logic;

/// <summary>
/// Keeps its CardTracker between calls, updating it from each view it is given.
/// </summary>
public class SOIsmctsBot : IPdkBot
{
    /// <summary>
    /// Number of simulated games per DecidePlay call; it also sets the cached deal count, capped at
    /// 200.
    /// </summary>
    private readonly int _simBudget;
    /// <summary>
    /// Unseeded, so repeated calls on the same view can choose differently.
    /// </summary>
    private readonly Random _rng;
    /// <summary>
    /// Refreshed from the view at the start of each decision; the unknown pool, EndgameSolver and
    /// LockDetector all read it.
    /// </summary>
    private readonly CardTracker _tracker = new();

    public SOIsmctsBot(int simBudget = 800)
    {
        _simBudget = simBudget;
        _rng = new Random();
    }

    /// <summary>
    /// Bids only if random playouts from the current hand win often enough: fewer needed plays
    /// allow a lower bar, e.g. MinPlays 4 needs 60% of the 400 rollouts (240 wins), and 7 or more
    /// declines without simulating.
    /// </summary>
    public bool DecideBaoZhuang(PdkBotView view)
    {
        _tracker.Update(view);
        var myHand = view.MyHand;
        int minPlays = HandOptimizer.MinPlays(myHand);
        if (minPlays >= 7) return false;
        double threshold = minPlays <= 3 ? 0.50 : minPlays <= 4 ? 0.60 : minPlays <= 5 ? 0.65 : 0.70;
        int wins = 0;
        const int testRolls = 400;
        for (int i = 0; i < testRolls; i++)
        {
            // With no move given, each rollout samples fresh opponent hands and starts from seat
            // 0, the player after this bot.
            if (Rollout(myHand, view)) wins++;
        }
        double wr = (double)wins / testRolls;
        Console.WriteLine($"[SOv4 pos{view.MyPos}] 包庄: min={minPlays} wr={wr:P0} → {(wr >= threshold ? "包" : "不")}");
        return wr >= threshold;
    }

    public PlayOutCardPdkF DecidePlay(PdkBotView view)
    {
        _tracker.Update(view);
        var myHand = view.MyHand;
        if (myHand.Length == 0) return Pass(view);

        // ===== 0. 残局精确求解 (≤5张 且 未知牌≤15) =====
        if (myHand.Length <= 5 && _tracker.UnknownCount(myHand) <= 15)
        {
            // A null result means no exact answer was found, so control falls through to the later
            // stages.
            var endgame = EndgameSolver.Solve(myHand, view, _tracker, _rng);
            if (endgame != null) 
            {
                return endgame.Value;
            }
        }

        // ===== 1. Lock Detector =====
        if (myHand.Length <= 8)
        {
            // Only the first step of a found sequence is played; the rest is recomputed on later
            // turns.
            var locked = LockDetector.FindLockSequence(myHand, _tracker, view.MyPos);
            if (locked != null)
            {
                Console.WriteLine($"[SOv4 pos{view.MyPos}] LOCK {locked.Count}步");
                return new PlayOutCardPdkF { Pos = (byte)view.MyPos, GameNum = locked[0].GameNum, Ids = locked[0].Ids, Type = locked[0].Type };
            }
        }

        // ===== 2. Build Candidates =====
        var maxPlay = view.MaxPlayCard;
        // A non-positive GameNum means no card stands on the table, so this bot leads freely.
        bool isFirstPlay = (maxPlay.GameNum <= 0);
        var candidates = BuildCandidates(myHand, view, isFirstPlay);
        // A single option, such as only being able to pass, needs no simulation.
        if (candidates.Count == 1) return candidates[0].Move;

        // ===== 3. ISMCTS with sampled opponent hands + play-out =====
        var root = new SONode(candidates.Count);
        int myPos = view.MyPos;
        // The hand sized by ShenYuCard[myPos % 3] plays as relative seat 0 in SimLoop, the seat
        // right after this bot.
        int shenyuO1 = view.ShenYuCard[myPos % 3];
        int shenyuO2 = view.ShenYuCard[(myPos + 1) % 3];

        // The tracker's pool: every dealt card neither in my hand nor already played.
        var unknown = _tracker.GetUnknownPool(myHand);

        // Deals are sampled once and reused: with the default budget of 800 and 200 cached deals,
        // each deal is replayed in four simulations, possibly for different candidate moves.
        int numRolls = Math.Min(200, _simBudget);
        var cachedO1 = new TCardInfoPdkF[numRolls][];
        var cachedO2 = new TCardInfoPdkF[numRolls][];
        for (int i = 0; i < numRolls; i++)
        {
            // The same pool is reordered in place each time; the first cards go to one opponent
            // and the following ones to the other.
            Shuffle(unknown, _rng);
            cachedO1[i] = unknown.Take(shenyuO1).ToArray();
            cachedO2[i] = unknown.Skip(shenyuO1).Take(shenyuO2).ToArray();
        }

        int rollIdx = 0, realSims = 0;
        for (int sim = 0; sim < _simBudget; sim++)
        {
            // Moves are picked uniformly at random rather than by a tree policy, so each candidate
            // gets about an equal share of the budget.
            int chosen = _rng.Next(candidates.Count);
            var (move, _) = candidates[chosen];
            // The index advances before use, so the first simulation uses deal 1 and deal 0 comes
            // last in each cycle.
            rollIdx = (rollIdx + 1) % numRolls;
            bool won = Rollout(myHand, view, move, cachedO1[rollIdx], cachedO2[rollIdx]);
            root.Visit(chosen, won);
            realSims++;
        }

        int best = root.BestChild(candidates.Count);
        // A negative index from BestChild falls back to the first candidate.
        if (best < 0) best = 0;

        Console.WriteLine($"[SOv4 pos{view.MyPos}] {realSims}s best={best}/{candidates.Count} wr={root.WinRate(best):P0}");
        return candidates[best].Move;
    }

    // ===== Play-Out Rollout with Random Opponents =====
    private bool Rollout(TCardInfoPdkF[] myHand, PdkBotView view, PlayOutCardPdkF? myPlay = null,
        TCardInfoPdkF[]? o1Hand = null, TCardInfoPdkF[]? o2Hand = null)
    {
        int myPos = view.MyPos;
        var my = myHand.Where(c => c.GameState == 1).ToList(); // 只克隆未出牌
        if (myPlay != null && myPlay.Value.Type != CardType1.Pass && myPlay.Value.Ids != null)
        {
            foreach (var id in myPlay.Value.Ids) my.RemoveAll(c => c.ID == id);
            // Playing out the last cards wins at once, before any opponent moves.
            if (my.Count == 0) return true;
        }

        List<TCardInfoPdkF> o1, o2;
        // Cached hands are copied into new lists because SimLoop removes cards from them.
        if (o1Hand != null)
        {
            o1 = new List<TCardInfoPdkF>(o1Hand);
            o2 = new List<TCardInfoPdkF>(o2Hand!);
        }
        else
        {
            // Without cached hands, each call draws its own deal, as in DecideBaoZhuang.
            var unknown = _tracker.GetUnknownPool(myHand);
            Shuffle(unknown, _rng);
            int shenyu1 = view.ShenYuCard[myPos % 3];
            o1 = unknown.Take(shenyu1).ToList();
            o2 = unknown.Skip(shenyu1).Take(view.ShenYuCard[(myPos + 1) % 3]).ToList();
        }

        int current, maxPlayer;
        var maxPlay = new PlayOutCardPdkF();
        if (myPlay != null && myPlay.Value.Type != CardType1.Pass)
        {
            // The clone keeps the candidate's Ids array separate from the simulated trick.
            maxPlay = ClonePlay(myPlay.Value);
            // Simulation seats are relative (see SimLoop): after my own play I, seat 2, hold the
            // trick, and play continues from the seat after mine, seat 0.
            maxPlayer = 2;
            current = 0;
        }
        else
        {
            maxPlay = ClonePlay(view.MaxPlayCard);
            // maxPlay.Pos is 1-based and is turned into a relative seat; when no play is recorded,
            // the lead falls back to this bot's own seat.
            maxPlayer = maxPlay.Pos > 0 ? (maxPlay.Pos - myPos + 2) % 3 : 2;
            current = 0;
        }

        return SimLoop(my, o1, o2, current, maxPlay, maxPlayer, 0);
    }

    /// <summary>
    /// Plays one greedy turn and recurses; seats 0 and 1 are the opponents, seat 2 is this bot, and
    /// the result is true only when this bot empties its hand first.
    /// </summary>
    private bool SimLoop(
        List<TCardInfoPdkF> my, List<TCardInfoPdkF> o1, List<TCardInfoPdkF> o2,
        int current, PlayOutCardPdkF maxPlay, int maxPlayer, int depth)
    {
        // Once depth passes 50 the game is judged by hand size: 3 cards against 4 and 6 counts as
        // a win, 5 against 4 and 6 as a loss.
        if (depth > 50) return my.Count <= Math.Min(o1.Count, o2.Count);
        // Opponents are checked before this bot, but only one hand changes per turn, so the order
        // decides no outcome.
        if (o1.Count == 0) return false;
        if (o2.Count == 0) return false;
        if (my.Count == 0) return true;

        var hand = current == 0 ? o1 : current == 1 ? o2 : my;

        // The trick is free when it came back to its holder after two passes, or when nothing was
        // played yet.
        bool isFirstPlay = (maxPlayer == current || maxPlay.GameNum <= 0);
        int nextCurrent = (current + 1) % 3;

        // When leading, a Pass stands in as the previous play so GetTipCard may offer any
        // combination.
        var tips = PdkCardAlgorithm.GetTipCard(
            isFirstPlay 
                ? new PlayOutCardPdkF { Type = CardType1.Pass } 
                : maxPlay,
            hand.ToArray(), null, false, false);
        if (tips != null && tips.Count > 0)
        {
            var candidates = new List<List<TCardInfoPdkF>>(tips);

            if (isFirstPlay)
            {
                // Leads also get every pair and triple, since the tip list may not include them.
                var arr = hand.ToArray();
                foreach (var grp in arr.GroupBy(c => c.GameNum).Where(g => g.Count() >= 2))
                    candidates.Add(grp.Take(2).ToList());
                foreach (var grp in arr.GroupBy(c => c.GameNum).Where(g => g.Count() >= 3))
                    candidates.Add(grp.Take(3).ToList());

                // Straights come from distinct ranks 3 to 14, longest first: ranks 3,4,5,6,7,9
                // fail at length 6 because 9 follows 7, and at length 5 only 3 to 7 is
                // consecutive, so one straight is added.
                var vals = arr.Select(c => (int)c.GameNum).Where(r => r >= 3 && r <= 14).Distinct().OrderBy(r => r).ToList();
                for (int minLen = Math.Min(vals.Count, 12); minLen >= 5; minLen--)
                {
                    for (int start = 0; start <= vals.Count - minLen; start++)
                    {
                        bool consecutive = true;
                        for (int j = 1; j < minLen; j++)
                            if (vals[start + j] != vals[start + j - 1] + 1) { consecutive = false; break; }
                        if (!consecutive) continue;
                        var seq = vals.Skip(start).Take(minLen).SelectMany(r => arr.Where(c => (int)c.GameNum == r).Take(1)).ToList();
                        if (seq.Count == minLen) candidates.Add(seq);
                    }
                }
            }

            // Every seat follows the same greedy rule: the option with most cards is played, ties
            // go to the lowest first rank, e.g. a 5-card straight beats a pair and a single.
            var pick = candidates.OrderByDescending(t => t.Count * 10).ThenBy(t => t[0].GameNum).First();
            // Removing by ID changes the hand list itself, so the chosen cards stay gone for the
            // rest of this playout.
            foreach (var c in pick) hand.RemoveAll(x => x.ID == c.ID);
            // Pos is left unset here; the trick holder is carried in maxPlayer instead.
            var nextPlay = new PlayOutCardPdkF
            {
                GameNum = pick[0].GameNum,
                Type = InferType(pick),
                Ids = pick.Select(c => c.ID).ToArray()
            };
            return SimLoop(my, o1, o2, nextCurrent, nextPlay, current, depth + 1);
        }
        else
        {
            // A pass keeps the trick and its holder, but a seat that leads with no option becomes
            // the holder itself.
            int newMax = isFirstPlay ? current : maxPlayer;
            return SimLoop(my, o1, o2, nextCurrent, maxPlay, newMax, depth + 1);
        }
    }

    // ===== Generate Candidates =====

    private List<(PlayOutCardPdkF Move, bool IsMultiCard)> BuildCandidates(
        TCardInfoPdkF[] hand, PdkBotView view, bool isFirstPlay)
    {
        // Following options come from GetTipCard against the table's play, honoring the
        // AAAIsZhaDan rule; each is flagged multi-card when it has more than one card.
        var cardLists = PdkCardAlgorithm.GetTipCard(view.MaxPlayCard, hand, null, view.Rule.AAAIsZhaDan, false);
        var candidates = new List<(PlayOutCardPdkF, bool)>();

        if (cardLists != null)
        {
            foreach (var cl in cardLists)
                candidates.Add((new PlayOutCardPdkF
                {
                    Pos = (byte)view.MyPos,
                    GameNum = cl[0].GameNum,
                    Ids = cl.Select(c => c.ID).ToArray(),
                    Type = InferType(cl)
                }, cl.Count > 1));
        }

        // Extra leads are appended without checking for duplicates of GetTipCard's results.
        if (isFirstPlay)
            AddMultiCardLeads(hand, view.MyPos, candidates);

        // Passing is offered only when following.
        if (!isFirstPlay)
            candidates.Add((Pass(view), false));

        return candidates;
    }

    // ===== Multi-Card Leads =====

    private static void AddMultiCardLeads(TCardInfoPdkF[] hand, int pos,
        List<(PlayOutCardPdkF, bool)> candidates)
    {
        // Bomb lead
        if (PokerLogic.GetPlayZhaDans(hand, out var bombs) && bombs != null)
            foreach (var b in bombs) Add(b);

        // Pair lead
        foreach (var g in hand.GroupBy(c => c.GameNum).Where(g => g.Count() >= 2))
            Add(g.Take(2).ToList());

        // Sanzhang lead (with optional kicker)
        foreach (var g in hand.GroupBy(c => c.GameNum).Where(g => g.Count() >= 3))
        {
            var sanzhang = g.Take(3).ToList();
            // The kicker is simply the first two other cards in hand order; a triple without two
            // other cards is led alone.
            var kicker = hand.Where(c => c.GameNum != g.Key).Take(2).ToList();
            Add(kicker.Count == 2 ? sanzhang.Concat(kicker).ToList() : sanzhang);
        }

        // Shunzi lead
        var sz = PokerLogic.GetShunZi(hand);
        // A null result from GetShunZi adds nothing.
        if (sz != null)
            foreach (var s in sz) Add(s);

        // Every lead added here is flagged multi-card.
        void Add(List<TCardInfoPdkF> cards)
        {
            candidates.Add((new PlayOutCardPdkF
            {
                Pos = (byte)pos,
                GameNum = cards[0].GameNum,
                Ids = cards.Select(c => c.ID).ToArray(),
                Type = InferType(cards)
            }, true));
        }
    }

    // ===== Helpers =====

    private static CardType1 InferType(List<TCardInfoPdkF> cards)
    {
        int n = cards.Count;
        // The type is guessed from card count and rank multiplicity alone. For example, 5 cards of
        // distinct ranks give SHUN_ZI, and 3 distinct ranks fall through to DAN_ZHANG.
        if (n == 1) return CardType1.DAN_ZHANG;
        if (n == 2) return CardType1.DUI_ZI;
        // groups holds rank counts from largest down: 4,4,4,4,9,9 gives [4,2] with n 6, so
        // SIDAI_2.
        var groups = cards.GroupBy(c => c.GameNum).Select(g => g.Count()).OrderByDescending(x => x).ToList();
        if (groups[0] == 4)
        {
            if (n == 4) return CardType1.ZHADAN;
            if (n == 6) return CardType1.SIDAI_2;
            if (n == 7) return CardType1.SIDAI_3;
        }
        // Four of a kind with one extra card, counts [4,1] and n 5, also lands here as SAN_DAI_ER.
        if (groups[0] >= 3) return n == 3 ? CardType1.ThreeAndNone : CardType1.SAN_DAI_ER;
        // Any even count whose largest group is two becomes LIANDUI, e.g. 5,5,6,6.
        if (groups[0] == 2 && n % 2 == 0) return CardType1.LIANDUI;
        if (n >= 5) return CardType1.SHUN_ZI;
        return CardType1.DAN_ZHANG;
    }

    private static PlayOutCardPdkF Pass(PdkBotView v) => new() { Pos = (byte)v.MyPos, Type = CardType1.Pass };

    /// <summary>
    /// Ids is copied with ToArray, so changing the clone's array leaves the source intact.
    /// </summary>
    private static PlayOutCardPdkF ClonePlay(PlayOutCardPdkF s) => new()
    {
        Pos = s.Pos, GameNum = s.GameNum, Type = s.Type,
        Ids = s.Ids?.ToArray()
    };

    /// <summary>
    /// Fisher-Yates shuffle in place: each position from the end swaps with a random one at or
    /// before it.
    /// </summary>
    private static void Shuffle<T>(List<T> list, Random rng)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
