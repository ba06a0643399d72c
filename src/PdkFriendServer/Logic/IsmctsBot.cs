/*
 * Chooses plays and the baozhuang call for a three-seat Pao De Kuai bot by combining random
 * playouts with hand-shape heuristics. Each public decision first refreshes the shared card
 * tracker from the view. DecidePlay then tries an exact endgame solver and a lock-sequence
 * detector before it falls back to simulation. Otherwise it builds candidate plays, scores each
 * one by simulated win rate from sampled opponent hands, and layers fixed bonuses and penalties
 * onto those scores. SimulateToEnd deals the unseen cards to the opponents and plays a greedy game
 * to the end, or until a step limit is reached.
 */
using GameFix.PaoDeKuaiF;
using GameFix.Poker;
using System;
using System.Collections.Generic;
using System.Linq;
using GameMessage;
using GameMessage.PaoDeKuaiF;

namespace PdkFriendServer.Logic
{
    /// <summary>
    /// ISMCTS 出牌机器人：信息集采样 + 模拟对局 + 启发式修正
    /// </summary>
    public class IsmctsBot : IPdkBot
    {
        /// <summary>
        /// Holds the card knowledge shared by every decision, so each public entry point updates it
        /// from the current view before reading it.
        /// </summary>
        private readonly CardTracker _tracker = new CardTracker();
        /// <summary>
        /// Only used to cap the simulation count of the baozhuang estimate; DecidePlay sizes its
        /// budget from hand length instead.
        /// </summary>
        private readonly int _simulations;
        /// <summary>
        /// A single shared generator for sampling, shuffling and the endgame solver, so repeated
        /// calls draw different samples.
        /// </summary>
        private readonly Random _rng;
        /// <summary>
        /// Default win-probability threshold for baozhuang, used when the minimum play count is
        /// above 5.
        /// </summary>
        private const double BaoThreshold = 0.7;
        /// <summary>
        /// Serves as a per-card bonus for multi-card plays and is also reused as a flat 0.1
        /// adjustment in several scoring steps below.
        /// </summary>
        private const double MultiBonusPerCard = 0.1;
        /// <summary>
        /// Floor on per-candidate simulations in DecidePlay, and also the cap on the shallow
        /// screening pass.
        /// </summary>
        private const int FastSims = 40;

        public IsmctsBot(int simulations = 800)
        {
            _simulations = simulations;
            _rng = new Random();
        }

        /// <summary>
        /// Fewer cards get more playouts because each game is shorter; for example an 8-card hand
        /// gets 1200 and a 14-card hand gets 800.
        /// </summary>
        private int AdaptiveSims(int handSize)
        {
            if (handSize <= 3) return 2000;
            if (handSize <= 6) return 1500;
            if (handSize <= 10) return 1200;
            if (handSize <= 13) return 1000;
            return 800;
        }

        public bool DecideBaoZhuang(PdkBotView view)
        {
            _tracker.Update(view);
            // Efficiency is the share of cards saved by combining them; for example 10 cards in 4
            // minimum plays gives (10-4)/10 = 0.6.
            int minPlays = HandOptimizer.MinPlays(view.MyHand);
            double efficiency = view.MyHand.Length > 0
                ? (double)(view.MyHand.Length - minPlays) / view.MyHand.Length
                : 0;

            // 快速否决：牌太差或效率太低
            if (minPlays >= 7 || efficiency < 0.3) return false;

            // 阈值：手数越少越宽松
            double threshold = BaoThreshold;
            // Fewer minimum plays lowers the bar, so a hand of 3 plays needs only a 50% estimated
            // win rate, while 6 plays needs the default 70%.
            if (minPlays <= 3) threshold = 0.5;
            else if (minPlays <= 4) threshold = 0.6;
            else if (minPlays <= 5) threshold = 0.65;

            // ISMCTS 胜率评估：随机采样 + 简单模拟
            double winProb = EstimateWinProbability(view);
            bool bao = winProb >= threshold;

            Console.WriteLine($"[ISMCTS pos{view.MyPos}] 包庄评估: minPlays={minPlays} eff={efficiency:P0} " +
                $"P(win)={winProb:P0} (阈值{threshold:P0}) → {(bao ? "包庄" : "不包")}");
            return bao;
        }

        /// <summary>
        /// 快速估算：基于手牌质量 + 采样随机对局
        ///   1. 先检查手牌绝对强度 → 弱手直接不包
        ///   2. 再模拟少量采样对局 → 胜率
        /// </summary>
        private double EstimateWinProbability(PdkBotView view)
        {
            // Hands below the strength cutoff skip simulation entirely and report zero.
            double strength = _tracker.AbsoluteHandStrength(view.MyHand);
            if (strength < 0.15) return 0; // 弱手牌不包

            // With the default of 800 simulations this runs 600 free-lead playouts; each one
            // starts with this seat leading.
            int sims = Math.Min(_simulations, 600);
            int wins = 0;
            for (int i = 0; i < sims; i++)
                if (SimulateToEnd(view.MyHand, view)) wins++;
            return (double)wins / sims;
        }

        public PlayOutCardPdkF DecidePlay(PdkBotView view)
        {
            // Refreshing before any solver runs keeps the unknown-card counts and opponent
            // sampling consistent with the current table.
            _tracker.Update(view);

            var hand = view.MyHand;
            // An empty hand can only pass, which also keeps the searches below from seeing an
            // empty hand.
            if (hand.Length == 0)
                return Pass(view);

            // 残局搜索 (≤5张): 未知牌数 ≤15 时精确求解
            if (hand.Length <= 5 && _tracker.UnknownCount(hand) <= 15)
            {
                // A null result means the solver found nothing, and the code falls through to the
                // lock check and then simulation.
                var endPlay = EndgameSolver.Solve(hand, view, _tracker, _rng);
                if (endPlay != null)
                {
                    Console.WriteLine($"[ISMCTS pos{view.MyPos}] ENDGAME hand={hand.Length} unknown={_tracker.UnknownCount(hand)} → 精确求解");
                    return new PlayOutCardPdkF
                    {
                        Pos = (byte)view.MyPos,
                        GameNum = endPlay.Value.GameNum,
                        Ids = endPlay.Value.Ids,
                        Type = endPlay.Value.Type
                    };
                }
            }

            // 锁定序列检测: 如找到必胜序列则直接执行第一步
            if (hand.Length <= 8)
            {
                // A non-null list is a winning sequence of plays; only its first step is returned,
                // and the sequence is searched again on the next turn.
                var lockSeq = LockDetector.FindLockSequence(hand, _tracker, view.MyPos);
                if (lockSeq != null)
                {
                    var first = lockSeq[0];
                    Console.WriteLine($"[ISMCTS pos{view.MyPos}] LOCK {lockSeq.Count}步必胜 → 跳过模拟");
                    return new PlayOutCardPdkF
                    {
                        Pos = (byte)view.MyPos,
                        GameNum = first.GameNum,
                        Ids = first.Ids,
                        Type = first.Type
                    };
                }
            }

            // 候选出牌生成
            var maxCard = view.MaxPlayCard;
            // A MaxPlayCard with no rank means nobody has a play on the table, so this seat leads
            // freely.
            bool isNewRound = maxCard.GameNum <= 0;
            // The tip generator returns the legal responses to the current max play, or leads when
            // the table is empty; any tip of more than one card is marked as multi.
            var tips = PdkCardAlgorithm.GetTipCard(view.MaxPlayCard, hand, null,
                view.Rule.AAAIsZhaDan, false);
            // Candidates are not deduplicated, so the multi-card leads added next may repeat a
            // tip.
            var validPlays = new List<(PlayOutCardPdkF play, bool isMulti)>();
            if (tips != null)
                foreach (var t in tips)
                    validPlays.Add((MakePlay(t, view.MyPos), t.Count > 1));

            // 补充多牌领出（炸弹/钢板/飞机/拖拉机/多对——所有牌型统一生成）
            if (isNewRound)
                AddMultiCardLeads(hand, view.MyPos, validPlays);
            // Passing is a candidate only when following, because a leader must put cards down.
            if (!isNewRound)
                validPlays.Add((Pass(view), false));

            // A single candidate needs no scoring; for example, when following with no legal beat,
            // the pass alone is returned.
            if (validPlays.Count == 1) return validPlays[0].Item1;

            // 自适应模拟：快速候选 + 精细候选
            int baseSims = AdaptiveSims(hand.Length);
            // The budget is split across candidates with a floor; for example 1200 simulations
            // over 10 candidates gives 120 each, and over 50 candidates gives the floor of 40.
            int fastN = Math.Max(FastSims, baseSims / validPlays.Count);
            // The screening pass uses half the per-candidate budget, capped at 40; with fastN 120
            // it runs 40 playouts, and with fastN 40 it runs 20.
            int shallowN = Math.Min(FastSims, fastN / 2);

            var scored = new List<(PlayOutCardPdkF play, double winRate, int handMinPlays, bool isMulti)>();

            // 快速层：每个候选先用浅层模拟筛除
            foreach (var (play, isMulti) in validPlays)
            {
                int wins = 0;
                for (int i = 0; i < shallowN; i++)
                    if (SimulateToEnd(hand, view, play)) wins++;
                
                double shallowRate = (double)wins / shallowN;
                // Pruning applies only when there are more than three candidates, so small
                // candidate sets always get scored.
                if (shallowRate < 0.15 && validPlays.Count > 3) continue;

                // Only promising candidates above 30% get the remaining budget; for example 40
                // shallow playouts plus 80 extra make 120.
                int extra = shallowRate > 0.3 ? fastN - shallowN : 0;
                for (int i = 0; i < extra; i++)
                    if (SimulateToEnd(hand, view, play)) wins++;

                // The divisor matches the playouts actually run, so rates from screened and
                // extended candidates can be compared.
                double winRate = (double)wins / (shallowN + extra);
                // For a pass, Ids is null and the whole hand remains; the remaining hand's minimum
                // play count feeds the efficiency step below.
                var remaining = hand.Where(c => play.Ids == null || !play.Ids.Contains(c.ID)).ToArray();
                int minPlays = HandOptimizer.MinPlays(remaining);
                scored.Add((play, winRate, minPlays, isMulti));
            }

            // When pruning removed everything, every candidate is rescored from its shallow
            // playouts alone, so scored is never left empty while candidates exist.
            if (scored.Count == 0)
            {
                foreach (var (play, isMulti) in validPlays)
                {
                    int wins = 0;
                    for (int i = 0; i < shallowN; i++)
                        if (SimulateToEnd(hand, view, play)) wins++;
                    double winRate = (double)wins / shallowN;
                    var remaining = hand.Where(c => play.Ids == null || !play.Ids.Contains(c.ID)).ToArray();
                    scored.Add((play, winRate, HandOptimizer.MinPlays(remaining), isMulti));
                }
            }

            // 多牌加分
            for (int i = 0; i < scored.Count; i++)
            {
                if (scored[i].isMulti)
                {
                    var s = scored[i];
                    // The bonus grows with card count; for example a 6-card play gains 0.6, which
                    // can outweigh large differences in simulated win rate.
                    int len = s.play.Ids?.Length ?? 1;
                    scored[i] = (s.play, s.winRate + len * MultiBonusPerCard, s.handMinPlays, s.isMulti);
                }
            }

            // ---- 效率激励 ----
            int curMinPlays = HandOptimizer.MinPlays(hand);
            for (int i = 0; i < scored.Count; i++)
            {
                var s = scored[i];
                double adj = s.winRate;

                // A play that lowers the minimum play count gains a quarter of the relative drop;
                // for example going from 5 to 4 plays adds 0.2 × 0.25 = 0.05.
                if (s.handMinPlays < curMinPlays)
                {
                    double ratio = (double)(curMinPlays - s.handMinPlays) / curMinPlays;
                    adj += ratio * 0.25;
                }
                else if (s.handMinPlays > curMinPlays)
                {
                    // Raising the play count costs multi-card plays 0.3 per unit of relative rise
                    // and other plays 0.1.
                    double ratio = (double)(s.handMinPlays - curMinPlays) / curMinPlays;
                    if (s.isMulti) adj -= ratio * 0.3;
                    else adj -= ratio * MultiBonusPerCard;
                }

                scored[i] = (s.play, adj, s.handMinPlays, s.isMulti);
            }

            // ---- 炸弹节制 ----
            var outsideBombs = _tracker.BombsOutside(hand);
            for (int i = 0; i < scored.Count; i++)
            {
                var s = scored[i];
                double adj = s.winRate;
                var p = s.play;

                // A play counts as a bomb only if it has four ids and the hand holds exactly four
                // in-hand cards of that rank, where GameState is 1.
                bool emitsBomb = p.Ids != null && p.Ids.Length == 4 &&
                    hand.Count(c => c.GameNum == p.GameNum && c.GameState == 1) == 4;

                if (emitsBomb)
                {
                    // Bombs gain the most when the tracker sees no bombs left outside this hand,
                    // gain less when the hand is nearly done, and otherwise lose 0.05.
                    if (outsideBombs == 0)
                        adj += 0.25;
                    else if (s.handMinPlays <= 3)
                        adj += 0.15;
                    else
                        adj -= 0.05;
                }
                else if (outsideBombs > 0 && s.handMinPlays <= 3)
                {
                    if (s.isMulti) adj -= 0.05;
                }

                scored[i] = (p, adj, s.handMinPlays, s.isMulti);
            }

            // ---- 领出偏置 ----
            if (maxCard.GameNum <= 0)
            {
                // The lead bias applies only when the hand holds an in-hand card with GameNum 16;
                // it then pushes low single leads up and high single leads down.
                bool hasTwo = hand.Any(c => c.GameState == 1 && c.GameNum == 16);
                for (int i = 0; i < scored.Count; i++)
                {
                    var s = scored[i]; var p = s.play;
                    // Multi-card candidates are skipped here, so only single-card leads receive
                    // this bias.
                    if (s.isMulti) continue;
                    if (p.Ids != null && p.Ids.Length == 1)
                    {
                        int gn = p.GameNum;
                        if (hasTwo)
                        {
                            if (gn <= 6) s.winRate += 0.15;
                            else if (gn <= 10) s.winRate += 0.05;
                            else if (gn <= 13) s.winRate -= 0.05;
                            else s.winRate -= MultiBonusPerCard;
                        }
                    }
                    scored[i] = (p, s.winRate, s.handMinPlays, s.isMulti);
                }
            }

            // ---- 绝对最大牌奖励 ----
            for (int i = 0; i < scored.Count; i++)
            {
                var s = scored[i]; var p = s.play;
                if (p.Type == CardType1.Pass || p.Ids == null || p.Ids.Length == 0) continue;
                // A play the tracker marks as unbeatable for its type and length gains 0.15,
                // rising to 0.25 when two or fewer plays remain and to 0.2 for multi-card plays.
                if (_tracker.IsAbsolutelyHighest(hand, p.GameNum, p.Ids.Length, p.Type))
                {
                    double bonus = 0.15;
                    if (s.handMinPlays <= 2) bonus = 0.25;
                    else if (s.isMulti) bonus = 0.2;
                    s.winRate += bonus;
                    scored[i] = (p, s.winRate, s.handMinPlays, s.isMulti);
                }
            }

            // ---- 压制感知博弈 ----
            var oppLeft = _tracker.PredictOpponent(view.MyPos % 3, hand, view);
            // Each opponent prediction exposes a max rank, likely pairs and triples, a straight
            // length and a bomb probability, which the switch below reads by play type.
            var oppRight = _tracker.PredictOpponent((view.MyPos + 1) % 3, hand, view);

            for (int i = 0; i < scored.Count; i++)
            {
                var s = scored[i]; var p = s.play;
                if (p.Type == CardType1.Pass || p.Ids == null || p.Ids.Length == 0) continue;

                int myRank = p.GameNum;
                bool willBeBeaten = false;
                bool willBeat = false;

                switch (p.Type)
                {
                    case CardType1.DAN_ZHANG:
                        // For singles, either opponent's max rank above this play's rank marks it
                        // as beatable; it counts as winning only when both predictions have a rank
                        // and neither exceeds it.
                        willBeBeaten = oppLeft.MaxRank > myRank || oppRight.MaxRank > myRank;
                        willBeat = oppLeft.MaxRank > 0 && oppRight.MaxRank > 0
                            && oppLeft.MaxRank <= myRank && oppRight.MaxRank <= myRank;
                        break;
                    case CardType1.DUI_ZI:
                        willBeBeaten = oppLeft.LikelyPairs.Any(r => r > myRank)
                            || oppRight.LikelyPairs.Any(r => r > myRank);
                        // A pair counts as winning only when neither opponent likely holds a
                        // higher pair and both predictions are non-empty.
                        willBeat = oppLeft.LikelyNoPairHigherThan(myRank) && oppRight.LikelyNoPairHigherThan(myRank)
                            && oppLeft.MaxRank > 0 && oppRight.MaxRank > 0;
                        break;
                    case CardType1.ThreeAndNone:
                    case CardType1.SAN_DAI_ER:
                        willBeBeaten = oppLeft.LikelyTriples.Any(r => r > myRank)
                            || oppRight.LikelyTriples.Any(r => r > myRank);
                        // Triple plays count as winning only when neither opponent is predicted to
                        // hold any triple at all.
                        willBeat = oppLeft.LikelyTriples.Count == 0 && oppRight.LikelyTriples.Count == 0
                            && oppLeft.MaxRank > 0 && oppRight.MaxRank > 0;
                        break;
                    case CardType1.SHUN_ZI:
                        // A straight is threatened only by an opponent who can match its length
                        // with a higher max rank; no straight is ever marked as winning.
                        int myLen = p.Ids.Length;
                        willBeBeaten = (oppLeft.MaxStraightLength >= myLen && oppLeft.MaxRank > myRank)
                            || (oppRight.MaxStraightLength >= myLen && oppRight.MaxRank > myRank);
                        break;
                    default:
                        willBeBeaten = oppLeft.MaxRank > myRank || oppRight.MaxRank > myRank;
                        willBeat = oppLeft.MaxRank > 0 && oppRight.MaxRank > 0
                            && oppLeft.MaxRank <= myRank && oppRight.MaxRank <= myRank;
                        break;
                }

                // Winning outweighs losing, so a play marked both ways gains 0.1 and takes no
                // penalty.
                if (willBeat) s.winRate += MultiBonusPerCard;
                else if (willBeBeaten) s.winRate -= 0.04;

                // The larger of the two opponents' bomb probabilities is used; above 0.3 it
                // slightly discounts the large combination types.
                double bombProb = Math.Max(oppLeft.BombProbability, oppRight.BombProbability);
                if (bombProb > 0.3 && (p.Type == CardType1.ZHADAN || p.Type == CardType1.SHUN_ZI
                    || p.Type == CardType1.SAN_DAI_ER || p.Type == CardType1.LIANDUI))
                    s.winRate -= 0.03;

                scored[i] = (p, s.winRate, s.handMinPlays, s.isMulti);
            }

            // After every adjustment the scores are no longer probabilities and can fall below 0
            // or rise above 1; they are only used to rank candidates.
            scored.Sort((a, b) => b.winRate.CompareTo(a.winRate));

            var best = scored[0];
            // The longest multi-card candidate replaces the top one when its score is at least 85%
            // of the top score; for example a top of 0.8 gives a cutoff of 0.68.
            if (validPlays.Any(p => p.isMulti))
            {
                var longestMulti = scored.Where(s => s.isMulti).OrderByDescending(s => s.play.Ids?.Length ?? 0)
                    .ThenByDescending(s => s.winRate).FirstOrDefault();
                // FirstOrDefault yields a default tuple with null Ids when no multi candidate
                // survived scoring, and this check skips that case.
                if (longestMulti.play.Ids != null && longestMulti.play.Ids.Length > 0)
                {
                    double topRate = scored[0].winRate;
                    if (longestMulti.winRate >= topRate * 0.85)
                        best = longestMulti;
                }
            }

            string desc = best.play.Ids != null && best.play.Ids.Length > 0
                ? $"{best.play.Ids.Length}c winRate:{best.winRate:P0}"
                : "pass";
            // The logged count is estimated from the final adjusted scores rather than counted
            // during the loop.
            int totalSims = validPlays.Count * shallowN
                + scored.Count(s => s.winRate > 0.3) * (fastN - shallowN);
            Console.WriteLine($"[ISMCTS pos{view.MyPos}] {totalSims}sims => {desc}");
            // The chosen action is recorded together with the tracker state, and the seat is
            // passed as a zero-based index.
            TrainingCollector.Record(view, _tracker, TrainingCollector.ActionToIdx(best.play), view.MyPos - 1);
            return best.play;
        }

        // ========================================================
        // ISMCTS 采样 + 模拟
        // ========================================================

        private bool SimulateToEnd(TCardInfoPdkF[] myHand, PdkBotView view,
            PlayOutCardPdkF? firstPlay = null)
        {
            // Seats are numbered 1 to 3 and simHands is indexed by seat minus one; p2 is the next
            // seat after me and p3 the one after that, so for me = 3 they are 1 and 2.
            int me = view.MyPos;
            int p2 = me % 3 + 1;
            int p3 = (me + 1) % 3 + 1;

            // 采样：使用已知信息约束对手手牌
            var simHands = new List<TCardInfoPdkF>[3];
            // The copy lets playouts remove cards without touching the caller's hand array.
            simHands[me - 1] = new List<TCardInfoPdkF>(myHand);
            simHands[p2 - 1] = new List<TCardInfoPdkF>();
            simHands[p3 - 1] = new List<TCardInfoPdkF>();

            // 全牌组减去已知手牌
            // Pool of every dealt card neither in my hand nor already played.
            var unknownPool = _tracker.GetUnknownPool(myHand);

            // 已知约束
            var sampledHands = _tracker.SampleOpponentHands(myHand, view, _rng);
            // The tracker's sample fixes the cards its constraints place with each opponent, and
            // the rest is filled at random below.
            simHands[p2 - 1].AddRange(sampledHands[0]);
            simHands[p3 - 1].AddRange(sampledHands[1]);

            // 剩余牌分配
            var usedIds = new HashSet<byte>(myHand.Select(c => c.ID));
            foreach (var c in simHands[p2 - 1]) usedIds.Add(c.ID);
            foreach (var c in simHands[p3 - 1]) usedIds.Add(c.ID);
            // Cards already given out by sampling are removed from the pool, so no card is dealt
            // twice within one playout.
            var remaining = unknownPool.Where(c => !usedIds.Contains(c.ID)).ToList();
            Shuffle(remaining);

            // Each opponent is filled up to its known remaining card count; for example 7 cards
            // left with 2 sampled means 5 are taken from the shuffled pool.
            int need2 = view.ShenYuCard[p2 - 1] - simHands[p2 - 1].Count;
            int need3 = view.ShenYuCard[p3 - 1] - simHands[p3 - 1].Count;
            if (need2 > 0) simHands[p2 - 1].AddRange(remaining.Take(need2));
            // The third seat draws from where the second stopped; a negative need2 skips nothing.
            if (need3 > 0) simHands[p3 - 1].AddRange(remaining.Skip(need2).Take(need3));

            // 出牌
            PlayOutCardPdkF last;
            int passCount;
            int currentPlayer;

            // With a first play, the candidate is applied to my hand and play moves to the next
            // seat; without one, this seat leads.
            if (firstPlay.HasValue)
            {
                var fp = firstPlay.Value;
                last = new PlayOutCardPdkF
                {
                    Pos = (byte)me,
                    GameNum = fp.GameNum,
                    Type = fp.Type,
                    Ids = fp.Ids?.ToArray()
                };
                // Removing by id keeps the simulated hand in step with what the candidate spends.
                if (fp.Type != CardType1.Pass && fp.Ids != null)
                    foreach (var cid in fp.Ids)
                        simHands[me - 1].RemoveAll(c => c.ID == cid);

                currentPlayer = me % 3 + 1;
                // After a candidate pass, the table's current max play stays the one to beat,
                // copied so the view is not changed.
                if (fp.Type == CardType1.Pass)
                    last = CloneCard(view.MaxPlayCard);
                passCount = 0;
            }
            else
            {
                // 自由领出：从自己开始
                last = new PlayOutCardPdkF();
                // A fresh play has no rank, so the loop's target check treats this first turn as a
                // free lead.
                currentPlayer = me;
                passCount = 0;
            }

            // 快速模拟（深度限制：500 步后终止）
            const int maxSimPlays = 500;
            for (int playCount = 0; playCount < maxSimPlays; playCount++)
            {
                // A seat whose hand has emptied has won, and the playout reports whether that seat
                // is this bot.
                var handA = simHands[currentPlayer - 1];
                if (handA.Count == 0)
                    return currentPlayer == me;

                // A seat that made the last play, or one facing a play without rank, leads freely
                // instead of having to beat its own play.
                var target = last.Pos == currentPlayer || last.GameNum == 0
                    ? new PlayOutCardPdkF()
                    : last;
                var tips = PdkCardAlgorithm.GetTipCard(target, handA.ToArray(),
                    null, false, false);
                if (tips != null && tips.Count > 0)
                {
                    // Following picks the smallest cheapest tip; the lead-ordered pick is used
                    // only after two passes.
                    var best = PickBestTip(tips, handA, false);
                    last = new PlayOutCardPdkF
                    {
                        Pos = (byte)currentPlayer, GameNum = best[0].GameNum,
                        Type = InferType(best),
                        Ids = best.Select(c => c.ID).ToArray()
                    };
                    passCount = 0;
                    foreach (var cid in last.Ids)
                        handA.RemoveAll(c => c.ID == cid);
                }
                else
                {
                    passCount++;
                    // After two passes in a row the player who made the last play leads a new
                    // round; one whose hand is empty has won. passCount is reset even if no lead
                    // tip exists, which avoids a pass loop.
                    if (passCount >= 2)
                    {
                        currentPlayer = last.Pos;
                        handA = simHands[currentPlayer - 1];
                        if (handA.Count == 0)
                            return currentPlayer == me;
                        var leadTips = PdkCardAlgorithm.GetTipCard(
                            new PlayOutCardPdkF { GameNum = 0 }, handA.ToArray(), null, false, false);
                        if (leadTips != null && leadTips.Count > 0)
                        {
                            // Leading favours the tip that sheds the most cards at the lowest
                            // rank.
                            var leadBest = PickBestTip(leadTips, handA, true);
                            last = new PlayOutCardPdkF
                            {
                                Pos = (byte)currentPlayer, GameNum = leadBest[0].GameNum,
                                Type = CardType1.DAN_ZHANG,
                                Ids = leadBest.Select(c => c.ID).ToArray()
                            };
                            foreach (var cid in last.Ids)
                                handA.RemoveAll(c => c.ID == cid);
                        }
                        passCount = 0;
                    }
                }

                // Turn order cycles 1, 2, 3 and back to 1.
                currentPlayer = currentPlayer % 3 + 1;
            }

            // 深度限制终止：用手牌最少出牌次数判定（少=好牌）
            int myTotal = HandOptimizer.MinPlays(simHands[me - 1].ToArray());
            // When 500 steps pass without anyone going out, the hand with the fewest minimum plays
            // wins, and ties go to this bot.
            int p2Total = HandOptimizer.MinPlays(simHands[p2 - 1].ToArray());
            int p3Total = HandOptimizer.MinPlays(simHands[p3 - 1].ToArray());
            return myTotal <= p2Total && myTotal <= p3Total;
        }

        // ========================================================
        // 辅助
        // ========================================================

        private static void AddMultiCardLeads(
            TCardInfoPdkF[] hand, int pos,
            List<(PlayOutCardPdkF play, bool isMulti)> candidates)
        {
            // 统一处理所有牌型，自动推断 Type

            // --- 炸弹 ---
            if (PokerLogic.GetPlayZhaDans(hand, out var zhaDanCards) && zhaDanCards != null)
            {
                // Bomb combinations come from the poker helper; the check guards against a null
                // list.
                foreach (var combo in zhaDanCards)
                    AddCandidate(combo, pos, candidates);
            }

            // --- 对子 ---
            var pairGroups = GetMultiGroups(hand, 2);
            // Pair groups take the first two cards of any rank with two or more cards, so a triple
            // or quad also yields a pair of its rank.
            foreach (var combo in pairGroups)
                AddCandidate(combo, pos, candidates);

            // --- 三张 + y(2) ---
            var tripleGroups = GetMultiGroups(hand, 3);
            foreach (var triple in tripleGroups)
            {
                // Kickers come only from in-hand cards of other ranks; the lowest pair is
                // preferred, else the two lowest singles, and with fewer than two other cards the
                // triple is led bare.
                var remaining = hand.Where(c => c.GameState == 1 && c.GameNum != triple[0].GameNum).ToList();
                if (remaining.Count >= 2)
                {
                    // Ordering by rank key makes the lowest pair the kicker, keeping higher cards
                    // for later.
                    var pair = remaining.GroupBy(c => c.GameNum)
                        .Where(g => g.Count() >= 2)
                        .OrderBy(g => g.Key).FirstOrDefault();
                    if (pair != null)
                        AddCandidate(triple.Concat(pair.Take(2)).ToList(), pos, candidates);
                    else
                        AddCandidate(triple.Concat(remaining.OrderBy(c => c.GameNum).Take(2)).ToList(), pos, candidates);
                }
                else
                    AddCandidate(triple, pos, candidates);
            }

            // --- 四张 + 带牌 ---
            var quadGroups = GetMultiGroups(hand, 4);
            foreach (var quad in quadGroups)
            {
                // A quad with three or more other cards takes the lowest pair plus the lowest
                // single of another rank, or the three lowest cards; with exactly two, it takes
                // those two.
                var remaining = hand.Where(c => c.GameState == 1 && c.GameNum != quad[0].GameNum).ToList();
                if (remaining.Count >= 3)
                {
                    var pair = remaining.GroupBy(c => c.GameNum)
                        .Where(g => g.Count() >= 2)
                        .OrderBy(g => g.Key).FirstOrDefault();
                    if (pair != null)
                        AddCandidate(quad.Concat(pair.Take(2)).Concat(remaining.Where(c => c.GameNum != pair.Key).OrderBy(c => c.GameNum).Take(1)).ToList(), pos, candidates);
                    else
                        AddCandidate(quad.Concat(remaining.OrderBy(c => c.GameNum).Take(3)).ToList(), pos, candidates);
                }
                else if (remaining.Count >= 2)
                {
                    var pair = remaining.GroupBy(c => c.GameNum)
                        .Where(g => g.Count() >= 2)
                        .OrderBy(g => g.Key).FirstOrDefault();
                    if (pair != null)
                        AddCandidate(quad.Concat(pair.Take(2)).ToList(), pos, candidates);
                    else
                        AddCandidate(quad.Concat(remaining.OrderBy(c => c.GameNum).Take(2)).ToList(), pos, candidates);
                }
            }

            // --- 连对 / 拖拉机 ---
            SortByGameNum(pairGroups);
            // Runs of three or more consecutive pair ranks become tractor candidates, and the sort
            // is required because runs are found by adjacent ranks.
            AddConsecutiveGroups(pairGroups, 3, pos, candidates);

            // --- 三顺 / 飞机 ---
            SortByGameNum(tripleGroups);
            // Two or more consecutive triple ranks form a bare plane candidate.
            AddConsecutiveGroups(tripleGroups, 2, pos, candidates);
            // 飞机 + 对子
            var planeRuns = GetConsecutiveRuns(tripleGroups, 2);
            foreach (var pr in planeRuns)
            {
                var runCards = pr.SelectMany(t => t).ToList();
                // Pairs are searched only among cards outside the run, one per triple, lowest
                // ranks first; a run of triples 5-6 needs two pairs.
                var remaining = GetMultiGroups(hand.Where(c => !runCards.Any(r => r.ID == c.ID)).ToArray(), 2);
                if (remaining.Count >= pr.Count)
                {
                    SortByGameNum(remaining);
                    runCards.AddRange(remaining.Take(pr.Count).SelectMany(p => p));
                    AddCandidate(runCards, pos, candidates);
                }
            }

            // --- 顺子 ---
            var straights = PokerLogic.GetShunZi(hand);
            // Straights come from the poker helper, and each one is added as a multi-card
            // candidate.
            if (straights != null)
                foreach (var s in straights)
                    AddCandidate(s, pos, candidates);
        }

        private static void AddCandidate(List<TCardInfoPdkF> cards, int pos,
            List<(PlayOutCardPdkF play, bool isMulti)> candidates)
        {
            // GameNum is taken from the first card, so combos built with the main group first,
            // such as triple plus kicker, carry the rank of that main group.
            candidates.Add((new PlayOutCardPdkF
            {
                Pos = (byte)pos, GameNum = cards[0].GameNum,
                Ids = cards.Select(c => c.ID).ToArray(), Type = InferType(cards)
            }, true));
        }

        // 从牌组推断牌型
        internal static CardType1 InferType(List<TCardInfoPdkF> cards)
        {
            // The type is chosen from card count and the largest same-rank count alone; for
            // example triple plus pair gives counts 3 and 2 and returns SAN_DAI_ER, while
            // 3-3-4-4-5-5 returns LIANDUI.
            int c = cards.Count;
            if (c == 1) return CardType1.DAN_ZHANG;
            if (c == 2) return CardType1.DUI_ZI;
            // 按点数统计张数
            var counts = cards.GroupBy(c => c.GameNum).Select(g => g.Count()).OrderByDescending(x => x).ToList();
            // 炸弹/四带
            if (counts[0] == 4)
            {
                // Only 4, 6 and 7-card shapes with a four-of-a-kind get quad types. Other shapes
                // with a count of 3 or more become SAN_DAI_ER.
                if (c == 4) return CardType1.ZHADAN;
                if (c == 6) return CardType1.SIDAI_2;     // 4+2
                if (c == 7) return CardType1.SIDAI_3;   // 4+3
            }
            // 飞机 / 三顺
            if (counts[0] >= 3) return CardType1.SAN_DAI_ER;
            // 拖拉机 / 连对
            if (counts[0] == 2 && c % 2 == 0) return CardType1.LIANDUI;
            // 顺子
            return CardType1.SHUN_ZI;
        }

        /// <summary>
        /// Builds a play from a tip list, with its rank taken from the first card and its type from
        /// InferType.
        /// </summary>
        private static PlayOutCardPdkF MakePlay(List<TCardInfoPdkF> cards, int pos) => new()
        {
            Pos = (byte)pos, GameNum = cards[0].GameNum,
            Ids = cards.Select(x => x.ID).ToArray(), Type = InferType(cards)
        };

        /// <summary>
        /// Groups keep the hand's own order of first appearance, so callers that need rank order
        /// must sort them.
        /// </summary>
        private static List<List<TCardInfoPdkF>> GetMultiGroups(TCardInfoPdkF[] hand, int count) =>
            hand.GroupBy(c => c.GameNum).Where(g => g.Count() >= count).Select(g => g.Take(count).ToList()).ToList();

        // ---- 公共：对组列表按 GameNum 排序 ----
        private static void SortByGameNum(List<List<TCardInfoPdkF>> g) =>
            g.Sort((a, b) => a[0].GameNum.CompareTo(b[0].GameNum));

        // ---- 公共：从排序后的组列表中提取连续子段并添加候选 ----
        private static void AddConsecutiveGroups(List<List<TCardInfoPdkF>> groups, int minLen,
            int pos, List<(PlayOutCardPdkF, bool)> candidates)
        {
            // Every maximal run of at least minLen groups becomes one candidate, with its cards
            // flattened in rank order.
            var runs = GetConsecutiveRuns(groups, minLen);
            foreach (var run in runs)
                AddCandidate(run.SelectMany(g => g).ToList(), pos, candidates);
        }

        // ---- 公共：提取所有连续子段（每段满足 minLen） ----
        private static List<List<List<TCardInfoPdkF>>> GetConsecutiveRuns(
            List<List<TCardInfoPdkF>> groups, int minLen)
        {
            var runs = new List<List<List<TCardInfoPdkF>>>();
            // Fewer groups than the minimum run length cannot form any run, and an empty list of
            // groups also returns here before groups[0] is read.
            if (groups.Count < minLen) return runs;

            var current = new List<List<TCardInfoPdkF>> { groups[0] };
            byte prev = groups[0][0].GameNum;

            for (int i = 1; i < groups.Count; i++)
            {
                byte cur = groups[i][0].GameNum;
                // Ranks are unique after grouping, so adjacency is a difference of exactly one;
                // for example 3, 4, 5, 7, 8 with minLen 2 gives runs 3-5 and 7-8.
                if (cur == prev + 1)
                {
                    current.Add(groups[i]);
                }
                else
                {
                    // A copy is stored because current is cleared and reused for the next run.
                    if (current.Count >= minLen)
                        runs.Add(new List<List<TCardInfoPdkF>>(current));
                    current.Clear();
                    current.Add(groups[i]);
                }
                prev = cur;
            }
            // The last run is added without copying, since current is not touched again.
            if (current.Count >= minLen)
                runs.Add(current);
            return runs;
        }

        private static List<TCardInfoPdkF> PickBestTip(
            List<List<TCardInfoPdkF>> tips, List<TCardInfoPdkF> curHand, bool isNewRound)
        {
            // Following with more than one tip picks the lowest card count and then the lowest
            // rank, because count×1000 dominates; a single 9 scores 1009 and beats a pair of 5s at
            // 2005.
            if (tips == null || tips.Count == 0) return null;
            if (!isNewRound)
            {
                var best = tips[0]; int bestP = int.MaxValue;
                foreach (var t in tips)
                {
                    int p = t.Count * 1000 + t[0].GameNum;
                    if (p < bestP) { bestP = p; best = t; }
                }
                return best;
            }
            else
            {
                var best = tips[0]; int bestG = int.MinValue;
                foreach (var t in tips)
                {
                    // Leading prefers the most cards and then the lowest rank; a triple of 4s
                    // scores 296 and beats a pair of 3s at 197.
                    int g = t.Count * 100 - t[0].GameNum;
                    if (g > bestG) { bestG = g; best = t; }
                }
                return best;
            }
        }

        private void Shuffle<T>(List<T> l)
        {
            // Fisher–Yates shuffle on the shared generator, giving each ordering equal chance.
            for (int i = l.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                (l[i], l[j]) = (l[j], l[i]);
            }
        }

        /// <summary>
        /// Ids is copied through ToArray, so the simulated play does not share an array with the
        /// view.
        /// </summary>
        private static PlayOutCardPdkF CloneCard(PlayOutCardPdkF s) => new()
        {
            Pos = s.Pos, GameNum = s.GameNum, Type = s.Type,
            Ids = s.Ids?.ToArray()
        };

        /// <summary>
        /// A pass carries only the seat and the Pass type, with no ids or rank.
        /// </summary>
        private static PlayOutCardPdkF Pass(PdkBotView v) => new() { Pos = (byte)v.MyPos, Type = CardType1.Pass };
    }
}
