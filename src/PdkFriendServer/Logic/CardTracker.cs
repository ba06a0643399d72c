/*
 * Keeps a running record of which cards have left play in a 48-card game and uses it to estimate
 * what the opponents can still hold. Update is called each turn: it diffs the bot's own hand
 * against the previous call and compares the current top play with the previous one, adding played
 * ids to a shared seen set or noting that an opponent passed. The analysis methods all work from
 * that seen set, the fixed list of undealt ids and the caller's hand. They answer whether a play
 * can be beaten, score the hand, predict an opponent's ranks and draw random opponent hands. Reset
 * must run between deals so one deal's ids are not carried into the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameMessage;
using GameMessage.PaoDeKuaiF;

namespace PdkFriendServer.Logic
{
    /// <summary>
    /// 牌记忆追踪器 —— 记录已打出的牌、对手 PASS 约束、剩余牌池
    /// </summary>
    public class CardTracker
    {
        /// <summary>
        /// Ids treated as out of play: cards that vanished from the bot's own hand between Update
        /// calls, plus every card of each new top play. It only grows until Reset.
        /// </summary>
        private readonly HashSet<byte> _seenCardIds = new();
        /// <summary>
        /// Snapshot of the top play from the previous Update; an identical Ids sequence on the next
        /// call is read as a pass.
        /// </summary>
        private PlayOutCardPdkF _lastMaxPlay;
        /// <summary>
        /// Held ids from the previous Update. It stays null until the first call after construction
        /// or Reset, so that call records none of the bot's own cards as played.
        /// </summary>
        private HashSet<byte>? _lastMyHandIds;

        /// <summary>
        /// One play that an opponent declined to beat. SatisfiesConstraints later reads its Type
        /// and GameNum.
        /// </summary>
        private struct PassConstraint
        {
            public CardType1 Type;
            public byte GameNum;
            public int Count;
        }
        /// <summary>
        /// One list per seat, indexed 0 to 2. RecordPassConstraint caps each list at the ten newest
        /// entries.
        /// </summary>
        private readonly List<PassConstraint>[] _opponentConstraints;
        /// <summary>The ids a 48-card deck leaves out: the heart ace and the heart, club and diamond twos.</summary>
        private static readonly byte[] NotDealt = { 14, 15, 28, 41 };

        public CardTracker()
        {
            // Three slots, one per seat, filled by RecordPassConstraint at index pos − 1.
            _opponentConstraints = new List<PassConstraint>[3];
            for (int i = 0; i < 3; i++)
                _opponentConstraints[i] = new();
        }

        /// <summary>每回合调用：更新已打牌记录和对手约束</summary>
        public void Update(PdkBotView view)
        {
            int myPos = view.MyPos;

            // Only cards with GameState 1 count as held, so a card whose state changes drops out
            // of the set and is recorded as seen below.
            HashSet<byte> handIds = new(view.MyHand.Where(c => c.GameState == 1).Select(c => c.ID));
            if (_lastMyHandIds != null)
            {
                // Any id held last time but not now has been played by the bot. Re-adding an id
                // already in the set has no effect.
                foreach (byte id in _lastMyHandIds.Where(id => !handIds.Contains(id)))
                    _seenCardIds.Add(id);
            }
            _lastMyHandIds = handIds;

            var cur = view.MaxPlayCard;
            // A null or empty top play records nothing, but the snapshot below is still replaced.
            if (cur.Ids != null && cur.Ids.Length > 0)
            {
                // 不是 PASS（不同牌）：记录出的牌
                if (_lastMaxPlay.Ids == null || !_lastMaxPlay.Ids.SequenceEqual(cur.Ids))
                {
                    // A top play whose ids differ from the snapshot is new, so all of its ids are
                    // marked seen.
                    foreach (byte id in cur.Ids)
                        _seenCardIds.Add(id);
                }
                // PASS（没变或循环回原玩家）
                else
                {
                    // Pos 可能超过 3（循环到自己时），归一化
                    int lastPlayer = cur.Pos > 0 ? ((cur.Pos % 3) + 1) : 0;
                    // Example: Pos 4 gives 4 % 3 + 1 = 2, and Pos 3 gives 1. The bot's own seat is
                    // never recorded as a passer.
                    if (lastPlayer > 0 && lastPlayer != myPos)
                        RecordPassConstraint(lastPlayer, cur);
                }
            }

            // Ids is copied with ToArray so later comparisons use the ids as they were at this
            // call.
            _lastMaxPlay = new PlayOutCardPdkF
            {
                Pos = cur.Pos,
                GameNum = cur.GameNum,
                Type = cur.Type,
                Ids = cur.Ids?.ToArray()
            };
        }

        /// <summary>每局开始时重置</summary>
        public void Reset()
        {
            // All four pieces of state are cleared together. Leaving _lastMyHandIds set would make
            // the first Update of a new deal mark the old hand's missing ids as played.
            _seenCardIds.Clear();
            _lastMyHandIds = null;
            _lastMaxPlay = default;
            foreach (var c in _opponentConstraints)
                c.Clear();
        }

        #region 牌池分析

        /// <summary>未见过的牌数（不含自己手牌）</summary>
        public int UnknownCount(TCardInfoPdkF[] myHand)
        {
            // Example: 16 cards held and 10 seen leaves 48 − 16 − 10 = 22 unknown.
            int myCount = myHand.Count(c => c.GameState == 1);
            // A 48-card deck; GetUnknownPool leaves out the same four cards, so the two agree.
            return 48 - myCount - _seenCardIds.Count;
        }

        /// <summary>某个大小还剩几张没打出（不含自己手牌中的）</summary>
        public int RemainingCount(int gameNum, TCardInfoPdkF[] myHand)
        {
            int inMyHand = myHand.Count(c => c.GameState == 1 && c.GameNum == gameNum);
            // This seen count includes undealt ids. For rank 16, three of the four ids are
            // undealt, so at most one such card can remain.
            int seen = CountSeenByRank(gameNum);
            // Whatever is neither in this hand nor seen is assumed to be somewhere outside it; the
            // cards the deck leaves out count as seen. Example: two in hand and one seen leaves
            // 4 - 2 - 1 = 1.
            return 4 - inMyHand - seen;
        }

        /// <summary>未见过的牌池（不含自己手牌）</summary>
        public List<TCardInfoPdkF> GetUnknownPool(TCardInfoPdkF[] myHand)
        {
            // Seen ids and undealt ids are merged into one lookup set before the full 52-id grid
            // is walked.
            var exclude = new HashSet<byte>(_seenCardIds.Concat(NotDealt));
            // Every card in the hand is excluded, whatever its GameState, and so is every card the
            // deck leaves out.
            foreach (var c in myHand) exclude.Add(c.ID);

            var result = new List<TCardInfoPdkF>();
            for (byte suit = 1; suit <= 4; suit++)
            {
                for (byte val = 1; val <= 13; val++)
                {
                    // Ids run 1 to 52 as (suit − 1) * 13 + val. Example: suit 3, val 1 gives id
                    // 27.
                    byte cardId = (byte)((suit - 1) * 13 + val);
                    if (!exclude.Contains(cardId))
                    {
                        // Face value 1 maps to rank 14 and 2 maps to rank 16, so both sort above
                        // the king (13).
                        int rank = val == 1 ? 14 : (val == 2 ? 16 : (int)val);
                        result.Add(new TCardInfoPdkF
                        {
                            ID = cardId,
                            Flower = suit,
                            GameNum = (byte)rank,
                            GameState = 1
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>某个大小已经见过几张（含牌堆里没有的）</summary>
        private int CountSeenByRank(int gameNum)
        {
            // Inverts the rank mapping used for ids: rank 14 goes back to value 1 and 16 back to
            // 2, and other ranks stand for themselves.
            int val = gameNum switch
            {
                14 => 1,
                16 => 2,
                _ => gameNum
            };
            int count = 0;
            for (int suit = 1; suit <= 4; suit++)
            {
                byte cardId = (byte)((suit - 1) * 13 + val);
                // Each of the four suit ids of the rank is counted once if it was seen or is
                // undealt.
                if (_seenCardIds.Contains(cardId) || NotDealt.Contains(cardId)) count++;
            }
            return count;
        }

        #endregion

        #region 绝对最大牌分析

        /// <summary>无人能压过这套牌——推算每个 rank 只有剩余牌 & 检查是否会被压</summary>
        public bool IsAbsolutelyHighest(TCardInfoPdkF[] myHand, int gameNum, int count, CardType1 type)
        {
            // 炸弹：没有更大的炸弹就没人压得过
            if (type == CardType1.ZHADAN) return !HasHigherRank(gameNum, 4, myHand);

            // 单张/对子/三条：本身够大 → 没人压得过
            if (type == CardType1.DAN_ZHANG || type == CardType1.DUI_ZI || type == CardType1.ThreeAndNone)
                return !HasHigherRank(gameNum, count, myHand);

            // 三带二：主三条够大，且手外不可能有炸弹
            if (type == CardType1.SAN_DAI_ER)
            {
                // Only the triple's rank is compared. Unlike the other non-bomb types,
                // three-with-two also fails if any rank could still form a bomb outside the hand.
                if (HasHigherRank(gameNum, 3, myHand)) return false;
                return !HasBombOutside(myHand);
            }

            // 四带：主四张够大 → 没人压得过
            if (type == CardType1.SIDAI_2 || type == CardType1.SIDAI_3)
                return !HasHigherRank(gameNum, 4, myHand);

            // 顺子：是否存在更大的顺子（用剩余牌合成）
            if (type == CardType1.SHUN_ZI)
                return !HasHigherStraightEx(gameNum, count, myHand);

            // 连对
            if (type == CardType1.LIANDUI)
                return !HasHigherLianDuiEx(gameNum, count / 2, myHand);

            // 飞机
            if (type == CardType1.Plane || type == CardType1.FEIJI)
                return !HasHigherPlaneEx(gameNum, count / 3, myHand);

            // Any other play type is reported as not absolutely highest.
            return false;
        }

        private bool HasBombOutside(TCardInfoPdkF[] myHand)
        {
            // True when at least one rank has all four copies unaccounted for.
            return BombsOutside(myHand) > 0;
        }

        // 比牌用真实 gameNum（3＜4＜…＜K＜A(14)＜2(16)）
        private bool HasHigherRank(int gameNum, int needPerRank, TCardInfoPdkF[] myHand)
        {
            // Ranks are walked in ascending order, skipping 15, and the method returns at the
            // first higher rank with enough copies left. Example: for a single king (13), only 14
            // and 16 are checked.
            foreach (int rank in new[] { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 16 })
            {
                if (rank <= gameNum) continue;
                if (RemainingCount(rank, myHand) >= needPerRank) return true;
            }
            return false;
        }

        private bool HasHigherStraightEx(int startRank, int length, TCardInfoPdkF[] myHand)
        {
            // The highest possible start is the one whose run ends at the ace (14), so rank 16 is
            // never part of a run. Example: length 5 gives maxStart 10, the run 10 to 14. When
            // startRank + 1 already exceeds maxStart, the result is false.
            int maxStart = 14 - length + 1;
            for (int s = startRank + 1; s <= maxStart; s++)
            {
                bool canFormAll = true;
                // Every rank in the candidate run needs at least one copy outside the hand.
                for (int r = s; r < s + length; r++)
                {
                    if (RemainingCount(r, myHand) < 1) { canFormAll = false; break; }
                }
                if (canFormAll) return true;
            }
            return false;
        }

        private bool HasHigherLianDuiEx(int startRank, int pairs, TCardInfoPdkF[] myHand)
        {
            // As for straights, the highest start is the one whose run ends at the ace.
            int maxStart = 14 - pairs + 1;
            for (int s = startRank + 1; s <= maxStart; s++)
            {
                bool canFormAll = true;
                for (int r = s; r < s + pairs; r++)
                {
                    // Each rank of a candidate run of pairs needs two copies outside the hand.
                    if (RemainingCount(r, myHand) < 2) { canFormAll = false; break; }
                }
                if (canFormAll) return true;
            }
            return false;
        }

        private bool HasHigherPlaneEx(int startRank, int triples, TCardInfoPdkF[] myHand)
        {
            // Same bound as for pairs: the last start is the plane ending at the ace.
            int maxStart = 14 - triples + 1;
            for (int s = startRank + 1; s <= maxStart; s++)
            {
                bool canFormAll = true;
                for (int r = s; r < s + triples; r++)
                {
                    // Each rank of a candidate plane needs three copies outside the hand.
                    if (RemainingCount(r, myHand) < 3) { canFormAll = false; break; }
                }
                if (canFormAll) return true;
            }
            return false;
        }

        #endregion

        #region 手牌分析

        /// <summary>手牌强度（0~1）：绝对大牌比例 + 可出牌效率</summary>
        public double AbsoluteHandStrength(TCardInfoPdkF[] myHand)
        {
            // An empty array scores the maximum. The counts below consider only cards with
            // GameState 1.
            if (myHand.Length == 0) return 1.0;

            double score = 0;

            // 1. 绝对大牌（用真实 gameNum，3=最小 2=最大）
            int bigSingles = 0;
            foreach (int rank in new[] { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 16 })
            {
                int remaining = RemainingCount(rank, myHand);
                int inHand = myHand.Count(c => c.GameState == 1 && c.GameNum == rank);
                // A held rank with no copies outside the hand cannot be topped by the same rank.
                // Holding three or more of it adds a second point, at 0.04 per point.
                if (remaining == 0 && inHand > 0)
                {
                    bigSingles++;
                    if (inHand >= 3) bigSingles++;
                }
            }
            score += bigSingles * 0.04;

            // 2. 绝对大炸
            int bigBombs = myHand.Count(c => c.GameState == 1 && c.GameNum == 16);
            // Twos (rank 16) with none outside score again here at 0.06 each, on top of any points
            // from the loop above.
            if (RemainingCount(16, myHand) == 0 && bigBombs > 0)
            {
                score += bigBombs * 0.06;
            }

            // Every rank held four or more times counts as a bomb, whatever its rank.
            int absoluteBombs = myHand
                .Where(c => c.GameState == 1)
                .GroupBy(c => c.GameNum)
                .Where(g => g.Count() >= 4)
                .Count();
            score += absoluteBombs * 0.08;

            // 3. 手牌整齐度
            int handPlays = HandOptimizer.MinPlays(myHand);
            int handCards = myHand.Count(c => c.GameState == 1);
            // The play count from HandOptimizer.MinPlays turns into a share of the cards saved.
            // Example: 10 cards in 4 plays gives 0.6, adding 0.09.
            double efficiency = (double)(handCards - handPlays) / Math.Max(handCards, 1);
            score += efficiency * 0.15;

            // 4. 已打牌比例
            double seenRatio = (double)_seenCardIds.Count / Math.Max(48 - handCards, 1);
            score += seenRatio * 0.10;

            return Math.Min(score, 1.0);
        }

        #endregion

        #region 增强推断

        /// <summary>预测对手可能有的牌面，用于评估压牌风险</summary>
        public OpponentPrediction PredictOpponent(int oppIdx, TCardInfoPdkF[] myHand, PdkBotView view)
        {
            var pred = new OpponentPrediction();
            // oppIdx indexes both the per-seat remaining card counts and the constraint lists. An
            // opponent with no cards gets an empty prediction, with MaxRank 0.
            int oppCount = view.ShenYuCard[oppIdx];
            if (oppCount == 0) return pred;

            var pool = GetUnknownPool(myHand);
            double totalPool = Math.Max(pool.Count, 1);

            // 每个 rank 的概率
            foreach (int rank in new[] { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 16 })
            {
                int remaining = RemainingCount(rank, myHand);
                if (remaining == 0) continue;
                // The expected copies in the opponent's hand, assuming the unknown pool is spread
                // evenly. Example: 2 remaining, 10 cards held and a pool of 20 gives 1.0, so the
                // probability is capped at 1.0. That is still below the 1.5 needed for a likely
                // pair.
                double expectedInHand = (double)remaining * oppCount / totalPool;
                double prob = Math.Min(1.0, expectedInHand);
                // Ranks with nothing remaining get no entry, so lookups must default.
                pred.RankProbabilities[rank] = prob;

                if (expectedInHand >= 1.5 && remaining >= 2)
                    pred.LikelyPairs.Add(rank);
                if (expectedInHand >= 2.5 && remaining >= 3)
                    pred.LikelyTriples.Add(rank);

                // MaxRank ends as the highest rank whose probability reaches 0.3.
                if (prob >= 0.3 && rank > pred.MaxRank)
                    pred.MaxRank = rank;
            }

            // 估算炸弹概率
            double totalBombProb = 0;
            foreach (int rank in new[] { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 16 })
            {
                int remaining = RemainingCount(rank, myHand);
                if (remaining == 4)
                {
                    // Each rank whose four copies are all outside adds (oppCount / pool)^4 to a
                    // summed estimate. Example: 10 cards from a pool of 20 adds 0.0625 per such
                    // rank.
                    double expectedInHand = (double)oppCount / totalPool;
                    totalBombProb += Math.Pow(expectedInHand, 4);
                }
            }
            pred.BombProbability = Math.Min(totalBombProb, 1.0);

            // 顺子估算
            int consecutiveRanks = 0;
            int maxConsecutive = 0;
            // Finds the longest run of ranks 3 to 14 with probability at least 0.5. The Max after
            // the loop catches a run that reaches the ace.
            foreach (int r in new[] { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 })
            {
                double prob = pred.RankProbabilities.GetValueOrDefault(r, 0.0);
                if (prob >= 0.5)
                    consecutiveRanks++;
                else
                {
                    maxConsecutive = Math.Max(maxConsecutive, consecutiveRanks);
                    consecutiveRanks = 0;
                }
            }
            pred.MaxStraightLength = Math.Max(maxConsecutive, consecutiveRanks);

            // 叠加 PASS 约束：限制最大牌
            foreach (var constraint in _opponentConstraints[oppIdx])
            {
                // Only passes on singles cap the predicted top rank, and only when they carry a
                // rank above 0.
                if (constraint.Type == CardType1.DAN_ZHANG && constraint.GameNum > 0)
                {
                    if (pred.MaxRank > constraint.GameNum)
                        pred.MaxRank = constraint.GameNum;
                }
            }

            return pred;
        }

        /// <summary>手外还可能成炸弹的点数（4 张都未见且不在自己手中）</summary>
        public int BombsOutside(TCardInfoPdkF[] myHand)
        {
            // The count matches the ranks returned by BombRanks. A rank qualifies only when none
            // of its copies is held, seen or undealt.
            int count = 0;
            var rankGroups = new Dictionary<int, int>();
            foreach (var c in myHand.Where(c => c.GameState == 1))
                rankGroups[c.GameNum] = rankGroups.GetValueOrDefault(c.GameNum, 0) + 1;

            foreach (int rank in new[] { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 16 })
            {
                int inHand = rankGroups.GetValueOrDefault(rank, 0);
                int seen = CountSeenByRank(rank);
                int remain = 4 - inHand - seen;
                // Because every two but one is undealt, rank 16 never qualifies, and neither does
                // rank 14, which has one undealt copy.
                if (remain == 4)
                    count++;
            }
            return count;
        }

        /// <summary>返回手外还可能成炸弹的 rank（用于比大小）</summary>
        public List<int> BombRanks(TCardInfoPdkF[] myHand)
        {
            var bombs = new List<int>();
            var rankGroups = new Dictionary<int, int>();
            foreach (var c in myHand.Where(c => c.GameState == 1))
                rankGroups[c.GameNum] = rankGroups.GetValueOrDefault(c.GameNum, 0) + 1;

            // Ranks are added in ascending order, so the last entry is the highest possible
            // outside bomb.
            foreach (int rank in new[] { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 16 })
            {
                int inHand = rankGroups.GetValueOrDefault(rank, 0);
                int seen = CountSeenByRank(rank);
                int remain = 4 - inHand - seen;
                if (remain == 4)
                    bombs.Add(rank);
            }
            return bombs;
        }

        /// <summary>是否有对手可能能出能压当前最大牌</summary>
        public bool CanAnyoneBeat(TCardInfoPdkF[] myHand, PlayOutCardPdkF play)
        {
            // A null or empty play is reported as unbeatable.
            if (play.Ids == null || play.Ids.Length == 0) return false;

            int myNum = play.GameNum;
            int myCount = play.Ids.Length;

            switch (play.Type)
            {
                case CardType1.DAN_ZHANG:
                    return HasHigherUnseen(myNum, 1, myHand);
                case CardType1.DUI_ZI:
                    return HasHigherUnseen(myNum, 2, myHand);
                case CardType1.ZHADAN:
                    return HasHigherUnseen(myNum, 4, myHand);
                case CardType1.SHUN_ZI:
                    // For runs, play.GameNum is taken as the lowest rank and the card count as the
                    // length. Pairs and planes divide that count by 2 or 3.
                    return HasHigherStraight(myNum, myCount, myHand);
                case CardType1.LIANDUI:
                    return HasHigherLianDui(myNum, myCount / 2, myHand);
                case CardType1.Plane:
                case CardType1.FEIJI:
                    return HasHigherPlane(myNum, myCount / 3, myHand);
                // With kickers, only the main rank's copies are compared.
                case CardType1.SAN_DAI_ER:
                    return HasHigherUnseen(myNum, 3, myHand);
                case CardType1.SIDAI_2:
                case CardType1.SIDAI_3:
                    return HasHigherUnseen(myNum, 4, myHand);
                default:
                    // Other types compare the whole card count as copies of one higher rank.
                    return HasHigherUnseen(myNum, myCount, myHand);
            }
        }

        private bool HasHigherUnseen(int gameNum, int needPerRank, TCardInfoPdkF[] myHand)
        {
            var rankGroups = new Dictionary<int, int>();
            // Only held cards above the compared rank are tallied, since lower ranks are skipped
            // in the loop.
            foreach (var c in myHand.Where(c => c.GameState == 1 && c.GameNum > gameNum))
                rankGroups[c.GameNum] = rankGroups.GetValueOrDefault(c.GameNum, 0) + 1;

            foreach (int rank in new[] { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 16 })
            {
                if (rank <= gameNum) continue;
                int inHand = rankGroups.GetValueOrDefault(rank, 0);
                int seen = CountSeenByRank(rank);
                // This is the same remainder that RemainingCount gives, computed inline.
                int remain = 4 - inHand - seen;
                if (remain >= needPerRank) return true;
            }
            return false;
        }

        private bool HasHigherStraight(int startRank, int length, TCardInfoPdkF[] myHand)
        {
            // Same bound as HasHigherStraightEx: runs stop at the ace.
            int maxStart = 14 - length + 1;
            for (int s = startRank + 1; s <= maxStart; s++)
            {
                bool canFormAll = true;
                for (int r = s; r < s + length; r++)
                {
                    int inHand = myHand.Count(c => c.GameState == 1 && c.GameNum == r);
                    if (4 - inHand - CountSeenByRank(r) < 1) { canFormAll = false; break; }
                }
                if (canFormAll) return true;
            }
            return false;
        }

        private bool HasHigherLianDui(int startRank, int pairs, TCardInfoPdkF[] myHand)
        {
            int maxStart = 14 - pairs + 1;
            for (int s = startRank + 1; s <= maxStart; s++)
            {
                bool canFormAll = true;
                for (int r = s; r < s + pairs; r++)
                {
                    int inHand = myHand.Count(c => c.GameState == 1 && c.GameNum == r);
                    if (4 - inHand - CountSeenByRank(r) < 2) { canFormAll = false; break; }
                }
                if (canFormAll) return true;
            }
            return false;
        }

        private bool HasHigherPlane(int startRank, int triples, TCardInfoPdkF[] myHand)
        {
            int maxStart = 14 - triples + 1;
            for (int s = startRank + 1; s <= maxStart; s++)
            {
                bool canFormAll = true;
                for (int r = s; r < s + triples; r++)
                {
                    int inHand = myHand.Count(c => c.GameState == 1 && c.GameNum == r);
                    if (4 - inHand - CountSeenByRank(r) < 3) { canFormAll = false; break; }
                }
                if (canFormAll) return true;
            }
            return false;
        }

        // 增强推断：为每个对手随机分配牌池，用于 Monte Carlo 模拟
        public List<TCardInfoPdkF>[] SampleOpponentHands(TCardInfoPdkF[] myHand, PdkBotView view, Random rng)
        {
            int myPos = view.MyPos;
            // The two opponent slots come from MyPos % 3 and (MyPos + 1) % 3. These values
            // index both ShenYuCard and the constraint lists, which RecordPassConstraint fills at
            // pos - 1.
            int prev = myPos % 3;
            int next = (myPos + 1) % 3;

            // The candidate pool is built exactly as in GetUnknownPool, so both hold the same ids.
            var exclude = new HashSet<byte>(_seenCardIds.Concat(NotDealt));
            foreach (var c in myHand) exclude.Add(c.ID);

            var candidates = new List<TCardInfoPdkF>();
            for (byte suit = 1; suit <= 4; suit++)
            {
                for (byte val = 1; val <= 13; val++)
                {
                    byte cardId = (byte)((suit - 1) * 13 + val);
                    if (!exclude.Contains(cardId))
                    {
                        int rank = val == 1 ? 14 : (val == 2 ? 16 : (int)val);
                        candidates.Add(new TCardInfoPdkF
                        {
                            ID = cardId,
                            Flower = suit,
                            GameNum = (byte)rank,
                            GameState = 1
                        });
                    }
                }
            }

            // Shuffling first makes the dealing order random.
            Shuffle(candidates, rng);

            // Target sizes come from each seat's remaining card count.
            int prevCount = view.ShenYuCard[prev];
            int nextCount = view.ShenYuCard[next];
            var prevHand = new List<TCardInfoPdkF>();
            var nextHand = new List<TCardInfoPdkF>();

            foreach (var c in candidates)
            {
                // Both checks use each hand as it stands before this card is added.
                bool okPrev = SatisfiesConstraints(c, prev, prevHand);
                bool okNext = SatisfiesConstraints(c, next, nextHand);

                // A card that fits both seats goes to either one by coin flip. One that fits only
                // one seat goes there, and one that fits neither is dropped. A hand can therefore
                // end short of its target when constraints reject too many cards.
                if (prevHand.Count < prevCount && okPrev && nextHand.Count < nextCount && okNext)
                {
                    if (rng.Next(2) == 0) prevHand.Add(c);
                    else nextHand.Add(c);
                }
                else if (prevHand.Count < prevCount && okPrev)
                    prevHand.Add(c);
                else if (nextHand.Count < nextCount && okNext)
                    nextHand.Add(c);

                // Dealing stops as soon as both targets are met, leaving the rest of the pool
                // unused.
                if (prevHand.Count >= prevCount && nextHand.Count >= nextCount) break;
            }

            // The result order is always previous seat, then next seat.
            return new[] { prevHand, nextHand };
        }

        private static void Shuffle<T>(List<T> list, Random rng)
        {
            // Fisher–Yates: each position from the end swaps with a random index from 0 to i
            // inclusive, so every order is equally likely.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        #endregion

        #region 对手 PASS 约束记录

        private void RecordPassConstraint(int pos, PlayOutCardPdkF play)
        {
            // pos is a 1-based seat, so it maps to index 0 to 2.
            int idx = pos - 1;
            _opponentConstraints[idx].Add(new PassConstraint
            {
                Type = play.Type,
                GameNum = play.GameNum,
                Count = play.Ids?.Length ?? 1
            });
            // Only the ten newest passes per seat are kept, and the oldest is dropped first.
            if (_opponentConstraints[idx].Count > 10)
                _opponentConstraints[idx].RemoveAt(0);
        }

        private bool SatisfiesConstraints(TCardInfoPdkF card, int oppIdx, List<TCardInfoPdkF> hand)
        {
            foreach (var c in _opponentConstraints[oppIdx])
            {
                switch (c.Type)
                {
                    case CardType1.DAN_ZHANG:
                        // An opponent who passed on a single is assumed to hold no card above that
                        // rank, and one who passed on a pair no pair above it. Other play types
                        // impose no limit here.
                        if (card.GameNum > c.GameNum) return false;
                        break;
                    case CardType1.DUI_ZI:
                        // A higher card is rejected only when the hand already holds that rank,
                        // because adding it would form a higher pair. Example: after a pass on a
                        // pair of 9s, a second jack is refused once one jack is in the hand.
                        if (card.GameNum > c.GameNum && hand.Any(h => h.GameNum == card.GameNum)) return false;
                        break;
                }
            }
            return true;
        }

        #endregion
    }

    /// <summary>对手牌面概率预测</summary>
    public class OpponentPrediction
    {
        /// <summary>
        /// Filled by PredictOpponent only for ranks with copies remaining outside the bot's hand.
        /// </summary>
        public Dictionary<int, double> RankProbabilities = new();
        public List<int> LikelyPairs = new();
        public List<int> LikelyTriples = new();
        public int MaxRank;
        public double BombProbability;
        public int MaxStraightLength;

        /// <summary>
        /// With MaxRank 0, as in an empty prediction, this returns false.
        /// </summary>
        public bool LikelyNoHigherThan(int rank) => MaxRank > 0 && MaxRank <= rank;
        /// <summary>
        /// True when no likely pair was recorded above the rank, including when no pairs were
        /// recorded at all.
        /// </summary>
        public bool LikelyNoPairHigherThan(int rank) => !LikelyPairs.Any(r => r > rank);
    }
}
