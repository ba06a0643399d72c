/*
 * Turns a bot's view of the table into a fixed-length float vector and buffers (state, action,
 * player) rows in a static list during a game. FlushGame writes them to a CSV, attaching each
 * row's player's reward, then empties the list. Record and FlushGame do nothing unless Enabled is
 * set. EncodeAfterPlay builds a hypothetical view after a play and encodes it through the same
 * EncodeState path, so a candidate move can be compared by its resulting state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using GameMessage.PaoDeKuaiF;

namespace PdkFriendServer.Logic
{
    /// <summary>
    /// 训练数据收集器
    /// 每次出牌决策记录一条状态编码 + 动作，游戏结束时写入 training_data/game_xxxxx.csv
    /// 状态编码: 7 个通道 × 13 个点数 × 4 个花色
    /// </summary>
    public static class TrainingCollector
    {
        private const int NumRanks = 13;
        private const int NumSuits = 4;
        private const int NumChannels = 7;
        /// <summary>
        /// 7 channels of 52 slots each, 364 floats; channel c starts at c*52.
        /// </summary>
        public const int InputDim = NumChannels * NumRanks * NumSuits;

        /// <summary>
        /// Off by default, so recording costs nothing until enabled.
        /// </summary>
        public static bool Enabled = false;

        private struct TrainingRecord
        {
            public float[] State;
            public int Action;
            public int Player;
        }

        /// <summary>
        /// Shared by all callers in the process; Record fills it and only a FlushGame that writes a
        /// file empties it.
        /// </summary>
        static readonly List<TrainingRecord> _records = new List<TrainingRecord>();

        static readonly int[] Ranks = new int[] { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 16 };

        /// <summary>
        /// 记录一条出牌决策：当前状态编码 + 动作索引
        /// </summary>
        public static void Record(PdkBotView view, CardTracker tracker, int actionIdx, int player)
        {
            if (!Enabled) return;

            float[] state = EncodeState(view, tracker, null);

            _records.Add(new TrainingRecord
            {
                State = state,
                Action = actionIdx,
                Player = player,
            });
        }

        /// <summary>
        /// 游戏结束时写入文件
        /// rewards[player] = 该玩家最终 reward
        /// </summary>
        public static void FlushGame(int gameId, float[] rewards)
        {
            if (!Enabled || _records.Count == 0) return;

            // The id is zero-padded to five digits (42 gives game_00042.csv), relative to the
            // working directory. StreamWriter overwrites an existing file with the same name.
            string path = "training_data/game_" + gameId.ToString("D5") + ".csv";
            Directory.CreateDirectory("training_data");

            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("state,action,reward");
                foreach (var r in _records)
                {
                    // Rows whose player index falls outside rewards get reward 0.
                    float reward = (r.Player >= 0 && r.Player < rewards.Length) ? rewards[r.Player] : 0;
                    // The whole state is one quoted CSV field of comma-separated six-decimal
                    // values.
                    string state = string.Join(",", r.State.Select(f => f.ToString("F6")));
                    writer.WriteLine("\"" + state + "\"," + r.Action + "," + reward.ToString("F3"));
                }
                // The buffer is cleared only after every row is written; if writing throws, the
                // records stay for the next flush.
                _records.Clear();
            }
        }

        /// <summary>
        /// 在 view 上模拟出牌，重新编码出牌后的状态，返回编码结果。
        /// </summary>
        public static float[] EncodeAfterPlay(PdkBotView view, CardTracker tracker,
            TCardInfoPdkF[] afterHand, int[] playedIds)
        {
            int playedCount = playedIds?.Length ?? 0;

            // 出牌后的剩余张数
            byte[] afterShenyu = new byte[view.ShenYuCard.Length];
            Array.Copy(view.ShenYuCard, afterShenyu, view.ShenYuCard.Length);
            // MyPos is 1-based and the count is clamped at 0: 5 left and 2 played gives 3.
            afterShenyu[view.MyPos - 1] = (byte)Math.Max(0, afterShenyu[view.MyPos - 1] - playedCount);

            // 出牌后的 view
            var eview = new PdkBotView
            {
                MyHand = afterHand,
                MyPos = view.MyPos,
                ShenYuCard = afterShenyu,
                MaxPlayCard = (playedIds != null && playedIds.Length > 0) ? new PlayOutCardPdkF
                {
                    Pos = (byte)view.MyPos,
                    GameNum = view.MyHand.FirstOrDefault(c => playedIds.Contains(c.ID)).GameNum,
                    Type = CardType1.DAN_ZHANG,
                    Ids = playedIds.Select(id => (byte)id).ToArray()
                } : view.MaxPlayCard,
                Rule = view.Rule
            };

            // The played ids go in as extraSeen, so channel 1 marks them as seen. The synthesized
            // MaxPlayCard has Pos equal to MyPos, so channel 6 stays empty after a play of your
            // own.
            return EncodeState(eview, tracker, playedIds);
        }

        /// <summary>
        /// 状态编码
        /// 通道0: 自己手牌 | 通道1: 已见过的牌 | 通道2: 自己剩余张数
        /// 通道3: 下家剩余张数 | 通道4: 再下家剩余张数 | 通道5: 座位 | 通道6: 当前需要压的牌
        /// </summary>
        public static float[] EncodeState(PdkBotView view, CardTracker tracker, int[] extraSeen = null)
        {
            float[] state = new float[InputDim];

            // 通道0: 自己手牌
            foreach (var c in view.MyHand)
            {
                // Only cards with GameState 1 count as held.
                if (c.GameState != 1) continue;
                int rank = RankToIdx(c.GameNum);
                int suit = SuitToIdx(c.ID);
                // Channel 0 slot is rank*4+suit.
                if (rank >= 0 && suit >= 0) state[rank * NumSuits + suit] = 1f;
            }

            // 通道1: 不在未知池中的牌
            var unknownPool = tracker.GetUnknownPool(view.MyHand);
            var unknownIds = new HashSet<int>(unknownPool.Select(c => (int)c.ID));
            if (extraSeen != null)
            {
                foreach (int id in extraSeen) unknownIds.Remove(id);
            }
            for (int suit = 1; suit <= NumSuits; suit++)
            {
                for (int face = 1; face <= NumRanks; face++)
                {
                    // Card ids run 1–52 as (suit-1)*13+face; face 1 maps to 14 and face 2 to 16.
                    // Id 14 is suit 2, face 1, so gameNum 14, rank 11, slot 52+44+1 = 97.
                    int id = (suit - 1) * NumRanks + face;
                    if (unknownIds.Contains(id)) continue;
                    int gameNum = face == 1 ? 14 : face == 2 ? 16 : face;
                    int rank = RankToIdx(gameNum);
                    if (rank >= 0) state[ChOffset(1) + rank * NumSuits + (suit - 1)] = 1f;
                }
            }

            // 通道2: 自己剩余张数
            int handCount = view.MyHand.Count(c => c.GameState == 1);
            // Counts are scaled by 16, so 8 cards gives 0.5; only the first slot of the channel is
            // used.
            state[ChOffset(2)] = handCount / 16f;

            // 通道3/4: 下家、再下家剩余张数
            int nextIdx = view.MyPos % 3;
            state[ChOffset(3)] = view.ShenYuCard[nextIdx] / 16f;
            int afterNextIdx = (view.MyPos + 1) % 3;
            state[ChOffset(4)] = view.ShenYuCard[afterNextIdx] / 16f;

            // 通道5: 座位
            state[ChOffset(5) + view.MyPos % NumRanks] = 1f;

            // 通道6: 别人出的当前最大牌
            if (view.MaxPlayCard.GameNum > 0 && view.MaxPlayCard.Pos != view.MyPos)
            {
                int rank = RankToIdx(view.MaxPlayCard.GameNum);
                if (rank >= 0) state[ChOffset(6) + rank] = 1f;
            }

            return state;
        }

        public static int RankToIdx(int gameNum)
        {
            // Maps 3–14 to 0–11 and 16 to 12; any other value returns -1, which callers use to
            // skip the card.
            if (gameNum == 3) return 0;
            if (gameNum == 4) return 1;
            if (gameNum == 5) return 2;
            if (gameNum == 6) return 3;
            if (gameNum == 7) return 4;
            if (gameNum == 8) return 5;
            if (gameNum == 9) return 6;
            if (gameNum == 10) return 7;
            if (gameNum == 11) return 8;
            if (gameNum == 12) return 9;
            if (gameNum == 13) return 10;
            if (gameNum == 14) return 11;
            if (gameNum == 16) return 12;
            return -1;
        }

        /// <summary>出牌 → 动作索引，不出（过）为 NumRanks</summary>
        public static int ActionToIdx(PlayOutCardPdkF play)
        {
            // Pass or an empty play maps to 13; other plays are identified only by rank, giving 14
            // actions, or -1 for an unmapped GameNum.
            if (play.Type == CardType1.Pass || play.Ids == null || play.Ids.Length == 0) return NumRanks;
            return RankToIdx(play.GameNum);
        }

        private static int SuitToIdx(int id)
        {
            // Ids 1–13 give 0 and 40–52 give 3; ids above 52 give -1.
            int suit = (id - 1) / NumRanks;
            return (suit >= 0 && suit < NumSuits) ? suit : -1;
        }

        private static int ChOffset(int ch)
        {
            // Start of a channel block, for example channel 6 starts at 312.
            return ch * NumRanks * NumSuits;
        }
    }
}
