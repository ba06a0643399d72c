/*
 * Runs one table of a two- or three-seat shedding card game as a state machine held in
 * GamePack.Info.GameZT: 1 start, 2 deal, 3 BaoZhuang bidding, 4 play, 5 settlement. On a server,
 * DoTime is a timer tick that auto-acts for deposited seats and settles two ticks after the game
 * ends, while GameDo applies an input that CheckPack has accepted. With no DeskGameDo, Test drives
 * the same methods locally, taking each input from the console or an IPdkBot and writing every
 * pack to disk. Seats in Info fields (WhoPlay, FistPlay, BaoPos, OverPos) run from 1, while hand,
 * count and score arrays are indexed from 0, so most lookups subtract 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GameData;
using GameFix.Poker;
using GameFix.PaoDeKuaiF;
using GameMessage.PaoDeKuaiF;
using MrWu.Debug;
using ObjectModel;
using ObjectModel.Tool;
using PdkFriendServer.GlobalManager;
using Server;


namespace PdkFriendServer.Logic
{
    /// <summary>
    /// Holds one table's rules, dealt hands, turn state and scores, plus the logicMemory values
    /// that carry from one round to the next.
    /// </summary>
    public class PdkGameMain
    {
        /// <summary>
        /// Replaced by a fresh pack in each GameStart, and by a loaded one in Test; hands live in
        /// CardPack.Cards[seat - 1] and shared table state in Info.
        /// </summary>
        public PdkGamePack GamePack;
        /// <summary>
        /// Carries values across rounds: WarCount gates the first-round rules, ShangYou is the
        /// previous winner, and BombCount caps bombs dealt across rounds.
        /// </summary>
        public LogicMemory logicMemory;
        /// <summary>
        /// Built from the room string by SetFriendGz, or from LocalRule when there is no desk.
        /// </summary>
        public PdkRule Rule;
        /// <summary>
        /// Null means local test mode; logging, sending, operation flags and deposit handling all
        /// branch on it.
        /// </summary>
        public PdkGameDo DeskGameDo = null;

        /// <summary>每个座位的 Bot 类型（"NEURAL" 或其他）</summary>
        public static string[]? BotTypes;

        /// <summary>本地测试时是否启用 bot</summary>
        public bool BotMode { get; set; }

        /// <summary>每局对局计数器 → 传给 TrainingCollector.FlushGame</summary>
        private static int _flushGameCounter = 0;

        /// <summary>bot（3人对局用）</summary>
        private IPdkBot[] _bots = null!;
        /// <summary>
        /// Draws from the system's cryptographic generator, so no deal can be predicted or repeated
        /// by another table.
        /// </summary>
        public readonly Random Random = new CryptoRandom();

        /// <summary>The Random the deal calls, each number drawn from RandomNumberGenerator.</summary>
        private sealed class CryptoRandom : Random
        {
            /// <summary>
            /// Only these two overloads draw from RandomNumberGenerator; any other Random member,
            /// such as NextDouble, still uses the base class generator. The upper bound is
            /// exclusive, as in Random.Next.
            /// </summary>
            public override int Next(int maxValue) => RandomNumberGenerator.GetInt32(maxValue);
            public override int Next(int minValue, int maxValue) => RandomNumberGenerator.GetInt32(minValue, maxValue);
        }
        /// <summary>
        /// Counts DoTime ticks since the last reset; dealing, entering settlement and LoadInit set
        /// it back to 0.
        /// </summary>
        public int TimeNum = 0;

        /// <summary>
        /// Rule and logicMemory are set only later, by GameStart through SetFriendGz or LocalRule
        /// and LoadInit.
        /// </summary>
        public PdkGameMain(PdkGameDo _gamedo)
        {
            DeskGameDo = _gamedo;
            GamePack = new PdkGamePack();
        }

        /// <summary>根据 BotTypes 初始化 bot（3人对局）— 每座一个："ISMCTS"（默认）、"NEURAL"、"SOISMCTS"、"PDK"</summary>
        private void InitBots()
        {
            // Always builds three bots, whatever PlayNum is.
            _bots = new IPdkBot[3];
            for (int i = 0; i < 3; i++)
            {
                // A missing array or a missing entry yields null, which falls through to the
                // IsmctsBot default.
                string bt = BotTypes != null && i < BotTypes.Length ? BotTypes[i] : null;
                if (bt == "NEURAL")
                    _bots[i] = new NeuralBot("model.onnx", 0.1f);
                else if (bt == "SOISMCTS")
                    _bots[i] = new SOIsmctsBot();
                else if (bt == "PDK")
                    _bots[i] = new PdkBot();
                else
                    _bots[i] = new IsmctsBot(simulations: 800);
            }
        }

        /// <summary>构建 bot 可见的视图（只含合法信息）</summary>
        private PdkBotView BuildBotView(int pos)
        {
            // MyHand keeps only cards with GameState 1, which are the ones still held. WhoPlay
            // equals pos because a bot is asked only on its own turn.
            return new PdkBotView
            {
                MyHand = GamePack.CardPack.Cards[pos - 1].CardInfos.Where(x => x.GameState == 1).ToArray(),
                MaxPlayCard = GamePack.Info.MaxPlayCard,
                WhoPlay = pos,
                MyPos = pos,
                ShenYuCard = GamePack.Info.ShenYuCard,
                ZhaDans = GamePack.Info.ZhaDans,
                Rule = Rule,
                GameZT = GamePack.Info.GameZT,
            };
        }

        #region 开始游戏，重置

        /// <summary>
        /// Reads the round count, the last winner and the deposit flags before the pack is
        /// replaced, because the new PdkGamePack drops them.
        /// </summary>
        public void GameStart()
        {
            // In local mode this is always 0, so every local game is treated as a first round.
            byte warCount = (byte)(DeskGameDo?.GetDeskInt(8) ?? 0);
            // OverPos of the finished round is its winner; under ShouJu3 that seat leads later
            // rounds.
            byte shangYou = GamePack.Info.OverPos;
            var playertuoguan = GamePack.Info.PlayTuoGauan;
            GamePack = new PdkGamePack();
            if (DeskGameDo != null)
            {
                // SetFriendGz writes PlayNum into the new pack's Info, which Init then reads as
                // the seat count.
                SetFriendGz();
                GamePack.Init(GamePack.Info.PlayNum);
            }
            else
            {
                // Local games always seat three players under LocalRule.
                GamePack.Init(3);
                GamePack.Info.PlayNum = 3;
                Rule = LocalRule();
            }

            LoadInit();
            // BombCount is cleared only on the first round, so the bomb cap in GameFaPai covers
            // the whole room, not one deal.
            if (warCount == 0)
            {
                logicMemory.BombCount = 0;
            }

            logicMemory.WarCount = warCount;
            logicMemory.ShangYou = shangYou;
            // Deposit flags survive only between rounds of the same room, never into a first
            // round.
            if (warCount != 0)
            {
                GamePack.Info.PlayTuoGauan = playertuoguan;
            }

            // State 2 makes the next DoTime, GameDo or Test pass deal the cards.
            GamePack.Info.GameZT = 2;
            Log(Rule.ToString(), DebugLevel.Info);

        }
        /// <summary>
        /// Fills the desk's AutoDeposit seconds from the rule's minutes, for example TuoGuanNum 3
        /// gives 180. It writes only when the value is still 0 or less, and returns quietly at any
        /// null link in the chain.
        /// </summary>
        private void SetAutoReadTime()
        {
            if (Rule.TuoGuanNum <= 0) return;
            if (DeskGameDo == null) return;
            if (DeskGameDo.desk == null) return;
            if (DeskGameDo.desk.deskinfo == null) return;
            if (DeskGameDo.desk.deskinfo.rule == null) return;
            if (DeskGameDo.desk.deskinfo.rule.RuleEx == null) return;
            if (DeskGameDo.desk.deskinfo.rule.RuleEx.AutoDeposit > 0) return;
            // Runs on every tick, so a room value set elsewhere is never overwritten.
            DeskGameDo.desk.deskinfo.rule.RuleEx.AutoDeposit = Rule.TuoGuanNum * 60;
        }

        /// <summary>The rules of a local game, which has no room rule string.</summary>
        private static PdkRule LocalRule() => new PdkRule() { GuanPai = true, BiYa = true, ShouJu3 = true, SiDai3 = true, BaoZhuang = true, ZhaDanDeFen = true };

        /// <summary>
        /// Timer tick: each state takes its automatic step, and TimeNum grows by one whatever the
        /// state.
        /// </summary>
        public void DoTime()
        {
            SetAutoReadTime();
            switch (GamePack.Info.GameZT)
            {
                case 2:
                    // Dealing happens on the first tick after GameStart has set state 2.
                    GameFaPai();
                    break;
                case 3:
                    BaoZhuangTuoGuan();
                    break;
                case 4:
                    // DaPaiTuoGuan may already have played through GameDo and moved WhoPlay, so
                    // the check below applies to whichever seat is on turn afterward.
                    DaPaiTuoGuan();
                    if (GamePack.Info.MaxPlayCard.GameNum <= 0)
                    {
                        // The whole remaining hand is tried as one play. It is played for the seat
                        // only when it forms one valid type using every card, is not
                        // four-with-kickers, and the hand holds no bomb. For example, a last pair
                        // is played, but a hand holding four 9s is left to the player.
                        var cards = GamePack.CardPack.Cards[GamePack.Info.WhoPlay - 1].CardInfos.Where(x => x.GameState == 1).ToArray();
                        //出下所有的牌
                        bool isValid = PdkCardAlgorithm.GetOutCard(cards, cards, Rule, out var outCard);
                        bool isbomb = PdkCardAlgorithm.IsHaveBomb(cards, Rule.AAAIsZhaDan);
                        if (isValid && outCard.Ids.Length == cards.Length && outCard.Type != CardType1.SIDAI_2 && outCard.Type != CardType1.SIDAI_3 && !isbomb)
                        {
                            outCard.Pos = GamePack.Info.WhoPlay;
                            GamePack.Info.ActivePlayCard = outCard;
                            Log($"最后一张牌，就自动帮玩家出牌 who:{GamePack.Info.WhoPlay}先出 ,托管出的牌：{outCard}", DebugLevel.Info);
                            Debug.Info("最后一手GameDo");
                            GameDo();
                        }
                    }
                    break;
                case 5:
                    // GameDaPai set TimeNum to 0 when the game ended, so settlement waits two
                    // ticks, giving clients the final pack first.
                    if (TimeNum >= 2)
                    {
                        GameOver();
                    }

                    break;
            }

            TimeNum++;
        }

        #endregion

        #region 发牌

        /// <summary>
        /// Deals again, up to 20 times, while the bombs in the new hands plus those already dealt
        /// in the room exceed 1.
        /// </summary>
        public void GameFaPai()
        {
            byte bombCount = 0;
            for (int i = 0; i < 20; i++)
            {
                if (i > 0)
                {
                    Log($"发牌i:{i} bnum:{bombCount} lc:{logicMemory.BombCount}", DebugLevel.Important);
                }

                // Each attempt rebuilds and reshuffles the deck and every hand from scratch.
                InitCard();
                bombCount = 0;
                for (int ni = 0; ni < GamePack.Info.PlayNum; ni++)
                {
                    byte num = CalcPlayBombRule(ni);
                    Log($"玩家:{ni},bombCount:{num}", DebugLevel.Info);
                    if (num > 0)
                    {
                        bombCount += num;
                    }
                }

                // Example: with BombCount 0, a deal holding two bombs is redealt, and one holding
                // one bomb is kept, raising BombCount to 1. Later rounds then redeal until no bomb
                // appears. If all 20 attempts fail, the last deal stands and its bombs are not
                // added.
                if (logicMemory.BombCount + bombCount <= 1)
                {
                    logicMemory.BombCount += bombCount;
                    break;
                }
            }

            //判断是否有飞机牌型
            CheckFeiJi();
            //判断红桃10扎鸟
            if (Rule.HongTao10ZhaNiao)
            {
                // Stays 0 when the rule is off or the ten was not dealt, which turns off the
                // doubling in GameOver.
                GamePack.Info.HongTaoShiPos = GetHongTaoShiPos();
            }

            // MeiJu3 gives the lead in every round to the holder of the lowest Flower-1 card. With
            // neither MeiJu3 nor ShouJu3 set, FistPlay keeps whatever the new pack holds.
            if (Rule.MeiJu3)
            {
                GamePack.Info.FistPlay = GetHeiTao3Pos();
                Log($"第一个出牌位置：{GamePack.Info.FistPlay}", DebugLevel.Info);
            }
            else if (Rule.ShouJu3)
            {
                // ShouJu3 uses that rule only in the first round; later rounds are led by the
                // previous winner.
                GamePack.Info.FistPlay = logicMemory.WarCount == 0 ? GetHeiTao3Pos() : logicMemory.ShangYou;
                Log($"第一个出牌位置：{GamePack.Info.FistPlay},开始次数：{logicMemory.WarCount}，上游玩家：{logicMemory.ShangYou}", DebugLevel.Info);
            }

            // The BaoZhuang phase also starts from the first player's seat.
            GamePack.Info.WhoPlay = GamePack.Info.FistPlay;

            GamePack.Info.GameZT = (byte)(Rule.BaoZhuang ? 3 : 4); //如果有包庄则进入包庄流程
            // Restarts the tick count for the new phase.
            TimeNum = 0;
            // In local mode this also blocks for the first input, so the Test loop finds it
            // already stored.
            SendPack();
        }
        #endregion

        #region 包庄
        /// <summary>
        /// Runs after each bid answer. BaoZhuang[i] is 0 while seat i + 1 has not answered, 1 for a
        /// bid and 2 for a decline. If the first player has bid, it takes the bid at once without
        /// waiting for the others.
        /// </summary>
        public void GameBaoZhuang()
        {
            int baoNum = 0;
            byte[] baoIndexs = new byte[GamePack.Info.PlayNum];
            bool firstPlayerBao = false;
            // The first player's bid overrides everyone, so the rest of the answers need not be
            // collected.
            if (GamePack.Info.BaoZhuang[GamePack.Info.FistPlay - 1] == 1)
            {
                GamePack.Info.WhoPlay = GamePack.Info.FistPlay;
                GamePack.Info.BaoPos = GamePack.Info.WhoPlay;
                GamePack.Info.GameZT = 4;
                SetFalseOperation();
                SendPack();
            }
            else
            {
                // Resolution waits until every seat has answered; the first seat still at 0
                // becomes WhoPlay and the pack goes out.
                for (byte i = 0; i < GamePack.Info.PlayNum; i++)
                {
                    if (GamePack.Info.BaoZhuang[i] == 0)
                    {
                        GamePack.Info.WhoPlay = (byte)(i + 1);
                        SendPack();
                        return;
                    }
                    else if (GamePack.Info.BaoZhuang[i] == 1)
                    {
                        // The array is sized PlayNum, so it holds every possible bidder; unused
                        // slots stay 0, which never matches a seat.
                        baoIndexs[baoNum] = (byte)(i + 1);
                        if (!firstPlayerBao && baoIndexs[baoNum] == GamePack.Info.FistPlay)
                        {
                            firstPlayerBao = true;
                        }

                        baoNum++;
                    }
                }

                // With no bidders, BaoPos stays 0, the first player leads and normal scoring is used.
                if (baoNum == 0)
                {
                    // With no bid, BaoPos keeps its value from the new pack.
                    GamePack.Info.WhoPlay = GamePack.Info.FistPlay;
                }
                else if (baoNum == 1)
                {
                    GamePack.Info.WhoPlay = baoIndexs[0];
                    GamePack.Info.BaoPos = GamePack.Info.WhoPlay;
                }
                else if (baoNum > 1)
                {
                    // With several bidders, the first player wins if among them. Otherwise seats
                    // are walked from the one after FistPlay, and the first bidder met wins.
                    // Example: three seats, FistPlay 1 declined, seats 2 and 3 bid, so the walk
                    // starts at 2 and seat 2 becomes BaoPos.
                    if (firstPlayerBao)
                    {
                        GamePack.Info.WhoPlay = GamePack.Info.FistPlay;
                    }
                    else
                    {
                        // The outer loop allows at most PlayNum steps, which covers every seat
                        // once.
                        byte nextPos = GetNextPos(GamePack.Info.FistPlay);
                        for (int i = 0; i < baoIndexs.Length; i++)
                        {
                            bool found = false;
                            for (byte j = 0; j < baoIndexs.Length; j++)
                            {
                                if (baoIndexs[j] == nextPos)
                                {
                                    GamePack.Info.WhoPlay = baoIndexs[j];
                                    found = true;
                                    break;
                                }
                            }

                            if (found)
                            {
                                break;
                            }

                            nextPos = GetNextPos(nextPos);
                        }
                    }

                    GamePack.Info.BaoPos = GamePack.Info.WhoPlay;
                }

                Log($"进入打牌，play:{GamePack.Info.WhoPlay} ，包庄玩家的位置：{GamePack.Info.BaoPos}", DebugLevel.Info);
                GamePack.Info.GameZT = 4; //进入打牌状态
                // Clearing every wait flag before SendPack sets them again makes the leader's flag
                // rise from false to true, which restarts its deposit timer in SetWaitOperation.
                SetFalseOperation();
                SendPack();
            }
        }

        #endregion

        #region 打牌

        /// <summary>
        /// Applies ActivePlayCard. A pass changes no hand and leaves MaxPlayCard as it was; the
        /// turn then moves on.
        /// </summary>
        private void GameDaPai()
        {
            Log("进入打牌流程,玩家出牌内容是：" + GamePack.Info.ActivePlayCard.ToString(), DebugLevel.Info);
            byte outpos = 0;
            // A pass leaves outpos at 0, so IsGameOver skips its bidder-lost branch.
            if (GamePack.Info.ActivePlayCard.Type != CardType1.Pass)
            {
                outpos = GamePack.Info.ActivePlayCard.Pos;
                // Marks the played ids as out and lowers the seat's ShenYuCard count.
                SetCardToOut(GamePack.Info.ActivePlayCard.Pos, GamePack.Info.ActivePlayCard.Ids);
                //计算扎弹分
                if (Rule.ZhaDanDeFen && GamePack.Info.ActivePlayCard.Type == CardType1.ZHADAN)
                {
                    // Scores a bomb as +1 for its player, spread as a zero-sum amount over the
                    // others.
                    AddZhaDanCount(GamePack.Info.ActivePlayCard.Pos, 1);
                    // Must run before MaxPlayCard is replaced below, since it still holds the bomb
                    // being beaten; under BiYa that bomb's player loses the point it earned.
                    if (Rule.BiYa && GamePack.Info.MaxPlayCard.Type == CardType1.ZHADAN)
                    {
                        AddZhaDanCount(GamePack.Info.MaxPlayCard.Pos, -1);
                    }
                }

                // Only real plays become the top play; this is what later ends a trick when the
                // turn returns to that seat.
                GamePack.Info.MaxPlayCard = GamePack.Info.ActivePlayCard;
            }

            // Settles OverPos as a side effect when the game has ended.
            if (IsGameOver(outpos))
            {
                //进入结算状态
                SendPack();
                // The final pack is sent while the state is still 4; after that, state 5 and a
                // zeroed TimeNum let DoTime settle two ticks later.
                TimeNum = 0;
                GamePack.Info.GameZT = 5;
            }
            else
            {
                GamePack.Info.WhoPlay = GetNextPos(GamePack.Info.WhoPlay);
                Debug.Info($"当前玩家：{GamePack.Info.WhoPlay},下一个出牌的人:{GamePack.Info.WhoPlay}");
                // The turn has come back to the top play's seat, so every other seat passed.
                // Clearing MaxPlayCard lets that seat lead any type, since CheckChuPai treats
                // GameNum 0 as a lead.
                if (GamePack.Info.WhoPlay == GamePack.Info.MaxPlayCard.Pos)
                {
                    Log("一轮结束", DebugLevel.Info);
                    //一轮结束，最先出牌的人可以继续出
                    GamePack.Info.MaxPlayCard.Pos = 0; //开始新的回合
                    GamePack.Info.MaxPlayCard.GameNum = 0; //开始新的回合
                    GamePack.Info.MaxPlayCard.Type = CardType1.Pass; //开始新的回合
                    GamePack.Info.MaxPlayCard.Ids = null; //开始新的回合
                }

                SendPack();
            }
        }

        #endregion
        #region 判断游戏结束

        /// <summary>
        /// Scores the round into Info.Score, adds bomb and deposit adjustments, then hands off to
        /// the desk. Apart from the deposit penalty, each part sums to zero over the seats.
        /// </summary>
        private void GameOver()
        {
            Log($"进入结算 bao:{GamePack.Info.BaoPos},overpos:{GamePack.Info.OverPos}", DebugLevel.Info);
            int baoVal = 0;
            // baoVal is the full hand size: 16 for JingDianWanFa or GuanPai, 15 for Zhang15, which
            // is checked last and overrides.
            if (Rule.JingDianWanFa || Rule.GuanPai)
            {
                baoVal = 16;
            }

            if (Rule.Zhang15)
            {
                baoVal = 15;
            }

            // BaoZhuang scoring: each other seat pays, or receives, baoVal × 2, or × 4 when that
            // seat or the bidder holds the red ten.
            if (GamePack.Info.BaoPos > 0)
            {
                bool baoWin = GamePack.Info.BaoPos == GamePack.Info.OverPos;
                Log($"baowin:{baoWin}", DebugLevel.Info);
                //包庄统计
                for (int i = 0; i < GamePack.Info.PlayNum; i++)
                {
                    if (i + 1 == GamePack.Info.BaoPos)
                    {
                        continue;
                    }

                    int num = GamePack.Info.HongTaoShiPos == (i + 1) || GamePack.Info.HongTaoShiPos == GamePack.Info.BaoPos ? 4 : 2;
                    // Example: three seats, baoVal 16, no red ten, bidder wins, so each other seat
                    // scores −32 and the winner loop below gives the bidder +64.
                    GamePack.Info.Score[i] += baoWin ? 0 - baoVal * num : baoVal * num;
                }
            }
            else
            {
                //输家的与赢家统计
                for (int i = 0; i < GamePack.Info.PlayNum; i++)
                {
                    if (i + 1 == GamePack.Info.OverPos)
                    {
                        continue;
                    }

                    // A loser left with a single card pays nothing.
                    if (GamePack.Info.ShenYuCard[i] == 1)
                    {
                        continue;
                    }

                    // The doubling applies when either this loser or the winner holds the red ten.
                    int num = GamePack.Info.HongTaoShiPos == (i + 1) || GamePack.Info.HongTaoShiPos == GamePack.Info.OverPos ? 2 : 1;
                    // A loser who never played pays double. Example: 16 cards left gives 32, and
                    // 64 if the red ten applies.
                    int curnum = GamePack.Info.ShenYuCard[i] == baoVal ? baoVal * 2 : GamePack.Info.ShenYuCard[i];
                    GamePack.Info.Score[i] += 0 - curnum * num;
                }
            }

            //赢家
            for (int i = 0; i < GamePack.Info.PlayNum; i++)
            {
                // The winner is the bidder when there was a bid, otherwise OverPos, and gains what
                // everyone else lost, so the base scores sum to zero.
                if (i + 1 == (GamePack.Info.BaoPos > 0 ? GamePack.Info.BaoPos : GamePack.Info.OverPos))
                {
                    for (int j = 0; j < GamePack.Info.PlayNum; j++)
                    {
                        if (i == j)
                        {
                            continue;
                        }

                        GamePack.Info.Score[i] -= GamePack.Info.Score[j];
                    }
                }
            }

            //扎弹分
            for (int i = 0; i < GamePack.Info.PlayNum; i++)
            {
                // Each ZhaDans unit is worth 10 points; AddZhaDanCount keeps these units zero-sum.
                if (GamePack.Info.ZhaDans[i] != 0)
                {
                    GamePack.Info.Score[i] += GamePack.Info.ZhaDans[i] * 10;
                }
            }

            // Deposit penalty: the first seat to go on deposit pays the room's penalty to each
            // other seat. Example: penalty 5 with three seats gives −10, +5 and +5.
            int iTuoNum = GetTuoGuanFaFen();
            if (iTuoNum > 0)
            {
                int iSeat = GetTuoGuanPlay();
                if (iSeat >= 0)
                {
                    for (int i = 0; i < GamePack.Info.PlayNum; i++)
                    {
                        if (i == iSeat)
                        {
                            GamePack.Info.Score[i] -= iTuoNum * (GamePack.Info.PlayNum - 1);
                        }
                        else
                        {
                            GamePack.Info.Score[i] += iTuoNum;
                        }
                    }
                }
            }

            for (int i = 0; i < GamePack.Info.PlayNum; i++)
            {
                Log($"玩家：{i + 1} ，输赢：{GamePack.Info.Score[i]}", DebugLevel.Info);
            }

            if (TrainingCollector.Enabled)
            {
                // The training reward is the sign of each seat's score: +1, −1 or 0.
                float[] reward = new float[GamePack.Info.PlayNum];
                for (int i = 0; i < GamePack.Info.PlayNum; i++)
                {
                    float s = GamePack.Info.Score[i];
                    reward[i] = s > 0 ? 1f : (s < 0 ? -1f : 0f);
                }
                // The counter is static, so game numbers run across every table in the process.
                TrainingCollector.FlushGame(_flushGameCounter++, reward);
            }
            if (DeskGameDo != null)
            {
                // Local games end here; the Test loop stops them by setting state 11.
                DeskGameDo.GameOver();
            }
            
        }

        /// <summary>
        /// Returns the room's OutLinePenaltyPoint only when DepositAutoDissolve is set, and 0 in
        /// local mode or when any link of the rule chain is missing.
        /// </summary>
        private int GetTuoGuanFaFen()
        {
            if (DeskGameDo == null || DeskGameDo.desk == null || DeskGameDo.desk.deskinfo == null ||
                DeskGameDo.desk.deskinfo.rule == null ||
                DeskGameDo.desk.deskinfo.rule.RuleEx == null)
                return 0;
            return DeskGameDo.desk.deskinfo.rule.RuleEx.DepositAutoDissolve
                ? DeskGameDo.desk.deskinfo.rule.RuleEx.OutLinePenaltyPoint
                : 0;
        }

        /// <summary>
        /// Compared with 0-based indexes in GameOver, where a negative result means no seat is
        /// charged.
        /// </summary>
        private int GetTuoGuanPlay()
        {
            return DeskGameDo.GetPlayerFirstDepositSeat();
        }
        #endregion

        #region 发包
        /// <summary>
        /// Local mode overwrites gamepack.txt with the latest pack, keeps a timestamped copy as
        /// well, then blocks until the seat now on turn has acted. Server mode refreshes the wait
        /// flags and sends the pack to the desk.
        /// </summary>
        private void SendPack()
        {
            Log($"whoPlay:{GamePack.Info.WhoPlay}",DebugLevel.Info);
            if (DeskGameDo == null)
            {
                string json = JsonPack.GetJson(GamePack);
                string dir = "./gamepack";
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // The fixed file always holds the newest pack, so Test can resume from it.
                File.WriteAllText(Path.Combine(dir, "gamepack.txt"), json);
                string fname = $"gamepack{DateTime.Now:yyyy-MM-dd-HH-mm-ss-fff}.txt";
                string fp = Path.Combine(dir, fname);
                Log("保存文件：" + fp,DebugLevel.Info);
                File.WriteAllText(fp, json);
                // The input is stored in GamePack before this returns, so the caller's next step
                // can apply it.
                WaitWanJiaShuRu();
            }
            else
            {
                // Wait flags must be set before sending, so the desk knows which seats owe a
                // response.
                SetOperation();
                DeskGameDo.SendGamePack();
            }
        }
        #endregion

        #region 设置是否需要客户端操作

        /// <summary>
        /// A no-op in local mode, where there are no desk clients.
        /// </summary>
        private void SetFalseOperation()
        {
            if (DeskGameDo == null)
                return;

            for (int i = 0; i < GamePack.Info.PlayNum; i++)
            {
                SetWaitOperation(i, false);
            }
        }

        /// <summary>
        /// Copies each client's deposit state into PlayTuoGauan. In state 3 it waits on every seat
        /// that has not answered; otherwise only on WhoPlay. It runs only when DeskGameDo is set.
        /// </summary>
        public void SetOperation()
        {
            for (int i = 0; i < GamePack.Info.PlayNum; i++)
            {
                var client = DeskGameDo.desk[i];
                if(client!=null)
                    GamePack.Info.PlayTuoGauan[i] = (byte)(client.isDePosit ? 1 : 0);

                SetWaitOperation(i, GamePack.Info.GameZT == 3 ? GamePack.Info.BaoZhuang[i] == 0 : (i + 1) == GamePack.Info.WhoPlay);
            }
        }

        /// <summary>
        /// Seats outside the desk's PlayerCnt and empty seats are ignored.
        /// </summary>
        public void  SetWaitOperation(int seat, bool waitOperation)
        {
            Desk desk = DeskGameDo.GetDesk();
            if (seat < 0 || seat >= desk.PlayerCnt)
            {
                return;
            }

            var client = desk[seat];
            if (client != null)
            {
                // The deposit timer restarts only when a seat goes from not waiting to waiting, so
                // a seat that stays on turn across several packs keeps counting toward deposit.
                if (!client.WaitOperation && waitOperation)
                {
                    //新的操作需要客户端响应
                    client.AutoDepositTime = 0;
                }

                client.WaitOperation = waitOperation;
            }
        }

        #endregion

        /// <summary>
        /// 检测包或者打牌后的合法性
        /// </summary>
        /// <param name="pack"></param>
        /// <returns></returns>
        public bool CheckPack(PdkLogicInfo pack)
        {
            //非法状态
            if (pack.WhoPlay != GamePack.Info.WhoPlay && GamePack.Info.GameZT > 3)
                return false;

            // Checks a client's pack: past state 3 only the seat on turn may act. During bidding
            // any seat may answer out of turn, and only the answer value is checked.
            if (GamePack.Info.GameZT == 3)
            {
                // pack.WhoPlay names the answering seat, and 1 or 2 are the only accepted answers.
                if ((pack.BaoZhuang[pack.WhoPlay - 1] != 1 && pack.BaoZhuang[pack.WhoPlay - 1] != 2))
                    return false;
            
            }
            else if (GamePack.Info.GameZT == 4)
            {
                // The claimed play must come from the seat the pack names as WhoPlay.
                if (pack.WhoPlay != pack.ActivePlayCard.Pos)
                {
                    Debug.Error($"who:{pack.WhoPlay},apos:{pack.ActivePlayCard}");
                    //有人企图通过客户端工具玩游戏
                    return false;
                }

                // The play is checked against the server's own hands and top play, not the
                // client's.
                return CheckChuPai(pack.ActivePlayCard);
            }
            // Packs in any other state pass unchecked.
            return true;
        }

        /// <summary>
        /// Applies one step for the current state. It is called after an accepted input, from the
        /// deposit handlers and from the last-hand auto-play in DoTime.
        /// </summary>
        public void GameDo()
        {
            // State 5 settles at once here, without the two-tick wait in DoTime.
            switch (GamePack.Info.GameZT)
            {
                case 2:
                    GameFaPai();
                    break;
                case 3:
                    GameBaoZhuang();
                    break;
                case 4:
                    GameDaPai();
                    break;
                case 5:
                    GameOver();
                    break;
                default:
                    Log("default GameDo game over！");
                    break;
            }
        }

        #region 等待输入
        /// <summary>
        /// Local mode only: gets the next action for WhoPlay from a bot or from the console and
        /// stores it in GamePack for the Test loop to apply.
        /// </summary>
        private void WaitWanJiaShuRu()
        {
            if (DeskGameDo != null)
                return;

            // i is a 1-based seat.
            int i = GamePack.Info.WhoPlay;
            switch (GamePack.Info.GameZT)
            {
                // Bots are created lazily on first need, and only in BotMode; otherwise every seat
                // is read from the console.
                case 3:
                    //包庄阶段
                    if (BotMode && _bots == null) InitBots();
                    if (_bots != null && _bots[i - 1] != null)
                    {
                        var botView = BuildBotView(i);
                        bool baozhuang = _bots[i - 1].DecideBaoZhuang(botView);
                        // Maps the bot's choice onto the 1 bid and 2 decline codes.
                        GamePack.Info.BaoZhuang[i - 1] = baozhuang ? (byte)1 : (byte)2;
                        Log($"bot-包庄: pos{i}={(baozhuang ? "包" : "不包")}", DebugLevel.Info);
                    }
                    else
                    {
                        Log("包庄操作 pos:" + i, DebugLevel.Info);
                        while (true)
                        {
                            // Expects "seat,answer", for example "2,1" for seat 2 bidding; blank
                            // or one-field lines are ignored.
                            var input = Console.ReadLine();
                            if (string.IsNullOrWhiteSpace(input))
                            {
                                continue;
                            }

                            Log(input, DebugLevel.Info);
                            var parts = input.Split(',');
                            if (parts.Length < 2)
                            {
                                continue;
                            }

                            // A field that fails to parse becomes 0.
                            byte.TryParse(parts[0], out byte seat);
                            byte.TryParse(parts[1], out byte answer);
                            // A seat that does not parse (0) or is past the table is asked again.
                            if (seat < 1 || seat > GamePack.Info.PlayNum)
                            {
                                Log("检测不合格，输入非法值", DebugLevel.Info);
                                continue;
                            }
                            GamePack.Info.WhoPlay = seat;  // 维护不变式：active seat == WhoPlay
                            GamePack.Info.BaoZhuang[seat - 1] = answer;
                            // In state 3, CheckPack accepts only answers 1 and 2; anything else
                            // asks again.
                            if (CheckPack(GamePack.Info))
                            {
                                break;
                            }
                            Log("检测不合格，输入非法值", DebugLevel.Info);
                        }
                    }
                    break;
                case 4:
                    //打牌阶段
                    if (BotMode && _bots == null) InitBots();
                    // A bot's play is stored directly, without passing through CheckPack.
                    if (_bots != null && _bots[i - 1] != null)
                    {
                        var botView = BuildBotView(i);
                        var botPlay = _bots[i - 1].DecidePlay(botView);
                        // Bot ids are matched back to held cards, and GetOutCard recomputes the
                        // type and rank, so the bot's own type fields are not used.
                        if (botPlay.Ids != null && botPlay.Ids.Length > 0)
                        {
                            // 从 botView.MyHand（此时 state==1）获取原始牌
                            var allHand = botView.MyHand;
                            var cards = allHand.Where(c => botPlay.Ids.Contains(c.ID)).ToArray();
                            if (cards.Length > 0)
                            {
                                PdkCardAlgorithm.GetOutCard(cards, allHand, Rule, out var outCard);
                                outCard.Pos = (byte)i;
                                GamePack.Info.ActivePlayCard = outCard;
                            }
                        }
                        else
                        {
                            // Pass — ids 为空，直接使用 bot 给出的结果
                            GamePack.Info.ActivePlayCard = botPlay;
                        }
                    }
                    else
                    {
                        Log("打牌操作 pos:" + i, DebugLevel.Info);
                        while (true)
                        {
                            // Expects comma-separated card ids, for example "12,25"; ids are
                            // compared as text with each card's ID.
                            var input = Console.ReadLine();
                            if (string.IsNullOrWhiteSpace(input))
                            {
                                continue;
                            }

                            var parts = input.Split(',');
                            if (parts.Length == 0)
                            {
                                continue;
                            }

                            Log(input, DebugLevel.Info);
                            // Matching runs over every card the seat was dealt, played ones
                            // included; CheckPack later rejects any that are no longer held.
                            var cards = GamePack.CardPack.Cards[i - 1].CardInfos.Where(x => parts.Any(s => s == x.ID.ToString())).ToArray();
                            // Input that matches no card, such as "p", becomes a pass.
                            if (cards == null || cards.Length == 0)
                            {
                                var act = new PlayOutCardPdkF()
                                {
                                    Pos = (byte)i,
                                    Type = CardType1.Pass
                                };
                                GamePack.Info.ActivePlayCard = act;
                                if (CheckPack(GamePack.Info))
                                {
                                    break;
                                }
                                Log("检测不合格，输入非法值", DebugLevel.Info);
                            }
                            else if (PdkCardAlgorithm.GetOutCard(cards,
                                         GamePack.CardPack.Cards[i - 1].CardInfos.Where(x => x.GameState == 1).ToArray(), Rule, out var outcard))
                            {
                                // Reached when the chosen cards form a valid type against the held
                                // hand.
                                outcard.Pos = (byte)i;
                                GamePack.Info.ActivePlayCard = outcard;
                                if (CheckPack(GamePack.Info))
                                {
                                    break;
                                }
                                Log("检测不合格，输入非法值", DebugLevel.Info);
                            }
                            else
                            {
                                // Cards that form no type are refused before CheckPack, and the
                                // console asks again.
                                Log("输入的牌不符合规则，不能出下去", DebugLevel.Info);
                            }
                        }
                    }
                    break;
            }
        }

        #endregion
        #region 本地测试,模拟客户端

        /// <summary>
        /// Runs a whole local game from state 1 to settlement, or resumes from a saved pack when a
        /// path is given. It clears output.txt and every file in ./test first.
        /// </summary>
        public void Test(string path = "")
        {
            if (File.Exists("output.txt"))
            {
                File.Delete("output.txt");
            }

            string testDir = "./test";
            if (!Directory.Exists(testDir))
            {
                Directory.CreateDirectory(testDir);
            }
            else
            {
                foreach (var item in Directory.GetFiles(testDir))
                {
                    File.Delete(item);
                }
            }

            bool menu = true;
            // State 1 makes the loop start with GameStart, which deals a fresh game.
            GamePack.Info.GameZT = 1;
            if (!string.IsNullOrWhiteSpace(path))
            {
                // A loaded pack keeps its own state and hands, so GameStart is skipped and the
                // game continues from where it was saved.
                GamePack = JsonPack.GetData<PdkGamePack>(File.ReadAllText(path));
                Rule = LocalRule();
                // The pack was saved while waiting for WhoPlay, so that input comes first.
                WaitWanJiaShuRu();
            }

            // Each pass runs one state step. Input comes from inside SendPack, so GameBaoZhuang
            // and GameDaPai always find their action already stored.
            while (menu)
            {


                switch (GamePack.Info.GameZT)
                {
                    case 1:
                        GameStart();
                        break;
                    case 2:
                        GameFaPai();
                        break;
                    case 3:
                        GameBaoZhuang();
                        break;
                    case 4:
                        GameDaPai();
                        break;
                    case 5:
                        GameOver();
                        // 11 matches no case, so the next pass reaches default and ends the loop.
                        GamePack.Info.GameZT = 11;
                        break;
                    default:
                        menu = false;
                        Log("test over！");
                        break;
                }
            }
        }

        /// <summary>
        /// Sends the same line to the console and to the open file.
        /// </summary>
        void WriteToConsoleAndFile(StreamWriter writer, string message)
        {
            Console.WriteLine(message);
            writer.WriteLine(message);
        }

        /// <summary>
        /// Local mode appends each message with a timestamp to output.txt, opening and closing the
        /// file every time. On a server the level picks the matching Debug method, with Info as the
        /// default.
        /// </summary>
        public void Log(string msg, DebugLevel level = DebugLevel.Info)
        {

            if (DeskGameDo == null)
            {
                using (StreamWriter writer = new StreamWriter("output.txt", true))
                {
                    WriteToConsoleAndFile(writer, "[" + DateTime.Now.ToString("G") + "]:" + msg);
                }

                System.Threading.Thread.Sleep(1);
            }
            else
            {
                switch (level)
                {
                    case DebugLevel.Info:
                        Debug.Info(msg);
                    break;
                    case DebugLevel.Warning:
                        Debug.Warning(msg);
                    break;
                    case DebugLevel.Important:
                        Debug.ImportantLog(msg);
                    break;
                    case DebugLevel.Error:
                        Debug.Error(msg);
                    break;
                    case DebugLevel.Fatal:
                        Debug.Fatal(msg);
                    break;
                    default:
                        Debug.Info(msg);
                    break;

                }
            }
        }

        #endregion

        #region 内部方法
        /// <summary>
        /// Builds the deck for the chosen variant, shuffles it, deals cardnum cards to each seat,
        /// records ShenYuCard, and sorts every hand.
        /// </summary>
        public void InitCard()
        {
            // cardnum is the hand size: 16 under JingDianWanFa or GuanPai, 15 under Zhang15.
            byte cardnum = 0;
            int twosLeftOut = 3;
            int acesLeftOut = 1;
            int kingsLeftOut = 3;
            TCardInfoPdkF[] deck = null;
            // 48 is 16 × 3 and 45 is 15 × 3; Zhang15 is checked second and overrides.
            if (Rule.JingDianWanFa || Rule.GuanPai)
            {
                cardnum = 16;
                kingsLeftOut = 0;
                deck = new TCardInfoPdkF[48];
            }

            if (Rule.Zhang15)
            {
                acesLeftOut = 3;
                kingsLeftOut = 1;
                cardnum = 15;
                deck = new TCardInfoPdkF[45];
            }

            int dealt = 0;
            for (byte i = 1; i <= 52; i++)
            {
                PukeTool.ConvertCard(i, out var flower, out var num);
                // Strips cards from the 52-card range before dealing. Up to twosLeftOut Num-2 cards,
                // acesLeftOut Num-1 cards and kingsLeftOut Num-13 cards are removed, and Flower 1 is always kept.
                // Under JingDianWanFa/GuanPai that drops 3 twos and 1 Num-1 card, leaving 48.
                // Under Zhang15 it drops 3 twos, 3 Num-1 cards and 1 Num-13 card, leaving 45.
                if (twosLeftOut > 0 && num == 2 && flower != 1)
                {
                    twosLeftOut--;
                }
                else if (acesLeftOut > 0 && num == 1 && flower != 1)
                {
                    acesLeftOut--;
                }
                else if (kingsLeftOut > 0 && num == 13 && flower != 1)
                {
                    kingsLeftOut--;
                }
                else
                {
                    // deck is sized only by JingDianWanFa, GuanPai or Zhang15. With none of them
                    // set it stays null, and cardnum stays 0.
                    deck[dealt].ID = i;
                    deck[dealt].Flower = (byte)flower;
                    deck[dealt].Num = (byte)num;
                    // Rank order used everywhere: Num 1 becomes 14 and Num 2 becomes 16, while
                    // other cards keep Num. So a Num 2 card outranks a Num 13 card, and a Num 1
                    // card sits between them.
                    deck[dealt].GameNum = (byte)((num != 1) ? ((num == 2) ? 16 : num) : 14);
                    deck[dealt].GameOwer = 0;
                    deck[dealt].Score = 0;
                    deck[dealt].GameState = 1;
                    dealt++;
                }
            }

            // Shuffles PlayNum − 1 times: twice for three seats, once for two.
            for (byte i = 1; i < GamePack.Info.PlayNum; i++)
            {
                PukeTool.ShuffleArray(ref deck, Random);
            }

            dealt = 0;

            int heiTao3Seat = -1;
            // On the first round of a HeiTao3BiChu room, a random seat is chosen to receive the
            // GameNum-3, Flower-1 card as its first card.
            if (logicMemory.WarCount == 0 && Rule.HeiTao3BiChu)
            {
                heiTao3Seat = Random.Next(0, GamePack.Info.PlayNum);
            }

            // In a two-seat game only 32 of the 48 or 45 cards are dealt; the rest stay unused in
            // the deck.
            if (heiTao3Seat >= 0)
            {
                var list = deck.ToList();
                for (int j = 0; j < GamePack.Info.PlayNum; j++)
                {
                    GamePack.CardPack.Cards[j].Init(cardnum);
                    for (int k = 0; k < cardnum; k++)
                    {
                        if (k == 0 && j == heiTao3Seat)
                        {
                            // Searches what is left of the shuffled deck when the chosen seat's
                            // turn comes.
                            var card = list.Find(x => x.GameNum == 3 && x.Flower == 1);
                            // An ID of 0 means no such card was found, and the slot takes the next
                            // card as usual.
                            if (card.ID > 0)
                            {
                                GamePack.CardPack.Cards[j].CardInfos[k] = card;
                                list.Remove(card);
                                continue;
                            }
                        }
                        // Every other slot takes the front card of the shuffled list, in order.
                        GamePack.CardPack.Cards[j].CardInfos[k] = list[0];
                        list.RemoveAt(0);
                    }

                    GamePack.Info.ShenYuCard[j] = cardnum;
                }
            }
            else
            {
                for (int j = 0; j < GamePack.Info.PlayNum; j++)
                {
                    GamePack.CardPack.Cards[j].Init(cardnum);
                    for (int k = 0; k < cardnum; k++)
                    {
                        GamePack.CardPack.Cards[j].CardInfos[k] = deck[dealt++];
                    }

                    GamePack.Info.ShenYuCard[j] = cardnum;
                }
            }

            // Hands are sorted high to low, which GetHeiTao3Pos, GetHongTaoShiPos and
            // GetFeiJiCount rely on.
            for (int j = 0; j < GamePack.Info.PlayNum; j++)
            {
                SortWanJiaPaiByGameNum(j + 1);
                if (DeskGameDo == null)
                {
                    Log($"-------------{j + 1}开始-----------------------------", DebugLevel.Info);
                    for (int l = 0; l < GamePack.CardPack.Cards[j].CardInfos.Length; l++)
                    {
                        Log(GamePack.CardPack.Cards[j].CardInfos[l].ToString(), DebugLevel.Info);
                    }
                }
            }
        }


        /// <summary>
        /// Sorts one 1-based seat's hand from high to low; a seat outside 1..PlayNum throws.
        /// </summary>
        private void SortWanJiaPaiByGameNum(int pos)
        {
            if (pos <= 0 || pos > GamePack.Info.PlayNum)
                throw new Exception($"参数错误 pos:{pos}");

            pos--;
            // The key is GameNum × 10 − Flower, larger first. Example: GameNum 14 Flower 1 gives
            // 139 and comes before GameNum 14 Flower 3 at 137, which comes before any GameNum 13
            // card at 129 or less.
            Array.Sort(GamePack.CardPack.Cards[pos].CardInfos, (x, y) => (y.GameNum * 10 - y.Flower).CompareTo(x.GameNum * 10 - x.Flower));
        }

        /// <summary>
        /// Marks the given ids as played for a 1-based seat; a pass with no ids changes nothing.
        /// </summary>
        private void SetCardToOut(int pos, byte[] ids)
        {
            if (ids == null || ids.Length <= 0)
                return;

            if (pos <= 0 || pos > GamePack.Info.PlayNum)
                throw new Exception($"参数错误 pos:{pos}");
            pos--;
            // The count drops by the number of ids given, before they are looked up.
            GamePack.Info.ShenYuCard[pos] = (byte)(GamePack.Info.ShenYuCard[pos] - ids.Length);
            foreach (var id in ids)
            {
                for (int i = 0; i < GamePack.CardPack.Cards[pos].CardInfos.Length; i++)
                {
                    if (GamePack.CardPack.Cards[pos].CardInfos[i].ID == id)
                    {
                        // Played cards stay in the array with GameState 0, so the hand's length
                        // never changes.
                        GamePack.CardPack.Cards[pos].CardInfos[i].GameState = 0x00;
                        break;
                    }
                }
            }
            Log($"---------------------{pos + 1}----- shengyu:{GamePack.Info.ShenYuCard[pos]}-------------", DebugLevel.Info);
        }


        /// <summary>
        /// Returns null for empty ids or a seat outside 1..PlayNum.
        /// </summary>
        private TCardInfoPdkF[] GetCardByIds(int pos, byte[] ids)
        {
            if (ids == null || ids.Length <= 0)
                return null;
            if (pos <= 0 || pos > GamePack.Info.PlayNum)
                return null;
            pos--;
            return PokerLogic.GetCardByIds(GamePack.CardPack.Cards[pos].CardInfos, ids);
        }

        /// <summary>
        /// Counts the bombs in a freshly dealt hand: each rank held four times, plus three
        /// GameNum-14 cards when AAAIsZhaDan is on. Example: four 7s and three such cards under
        /// that rule gives 2.
        /// </summary>
        private byte CalcPlayBombRule(int pos)
        {
            if (pos < 0 || pos >= GamePack.Info.PlayNum)
                return 0;
            // Counts every dealt card, since this runs right after dealing, before any play.
            Dictionary<int, int> numCounts = new Dictionary<int, int>();
            foreach (var card in GamePack.CardPack.Cards[pos].CardInfos)
            {
                if (numCounts.ContainsKey(card.GameNum))
                {
                    numCounts[card.GameNum]++;
                }
                else
                {
                    numCounts[card.GameNum] = 1;
                }
            }

            byte num = 0;
            foreach (var item in numCounts)
            {
                if (item.Value <= 2)
                {
                    continue;
                }

                if (Rule.AAAIsZhaDan && item.Key == 14 && item.Value == 3)
                {
                    num++;
                }
                else if (item.Value == 4)
                {
                    num++;
                }
            }

            return num;
        }

        /// <summary>
        /// Finds the first seat holding four or more consecutive triples and swaps one card of that
        /// run into another seat's hand, so no hand starts with such a flight. Any exception is
        /// logged and the deal is kept.
        /// </summary>
        private void CheckFeiJi()
        {
            try
            {
                //判断飞机牌型
                int feijiPos = -1;
                //飞机牌组
                List<int> li = null;
                for (int i = 0; i < GamePack.Info.PlayNum; i++)
                {
                    li = GetFeiJiCount(GamePack.CardPack.Cards[i].CardInfos);
                    // Only runs longer than three ranks count.
                    if (li != null && li.Count > 3)
                    {
                        feijiPos = i;
                        Log($"飞机数量：{string.Join(",", li)},飞机位置:{feijiPos + 1},房号：{DeskGameDo?.desk.deskinfo.roomNum}", DebugLevel.Warning);
                        break;
                    }
                }

                if (feijiPos < 0)
                {
                    return;
                }

                for (int i = 0; i < GamePack.Info.PlayNum; i++)
                {
                    if (i == feijiPos)
                    {
                        continue;
                    }

                    //最后一组牌是飞机牌型需要重新交换
                    int index = -1;
                    // li follows the high-to-low hand order, so li[2] is the third-highest rank of
                    // the run. Example: a run of 10, 9, 8 and 7 loses an 8, leaving 10, 9 and a
                    // lone 7.
                    for (int j = 0; j < GamePack.CardPack.Cards[feijiPos].CardInfos.Length; j++)
                    {
                        if (GamePack.CardPack.Cards[feijiPos].CardInfos[j].GameNum == li[2])
                        {
                            index = j;
                            break;
                        }
                    }

                    if (index < 0)
                    {
                        Log($"没有找到4连飞机的下标日：{index}", DebugLevel.Warning);
                        return;
                    }

                    // The first card outside the run's ranks in the first other seat is swapped; a
                    // seat with no such card passes the turn to the next seat.
                    for (int j = 0; j < GamePack.CardPack.Cards[i].CardInfos.Length - 1; j++)
                    {
                        var card = GamePack.CardPack.Cards[i].CardInfos[j];
                        if (li.IndexOf(card.GameNum) < 0)
                        {
                            //拿到牌，和飞机替换下
                            Log($"换牌信息：{card.GameNum}", DebugLevel.Warning);
                            // Only one swap is made, then every hand is sorted again and the
                            // method returns.
                            GamePack.CardPack.Cards[i].CardInfos[j] = GamePack.CardPack.Cards[feijiPos].CardInfos[index];
                            GamePack.CardPack.Cards[feijiPos].CardInfos[index] = card;
                            for (int j2 = 0; j2 < GamePack.Info.PlayNum; j2++)
                            {
                                SortWanJiaPaiByGameNum(j2 + 1);
                            }

                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("CheckFeiJi msg:" + ex.Message + ", code:" + ex.StackTrace, DebugLevel.Error);
            }
        }


        /// <summary>
        /// 返回飞机牌共有多少数字
        /// </summary>
        /// <param name="selectCards"></param>
        /// <returns></returns>
        public static List<int> GetFeiJiCount(TCardInfoPdkF[] selectCards)
        {
            // Returns the ranks of a run of consecutive ranks each held three or more times, or
            // null for fewer than six cards or fewer than two such ranks.
            if (selectCards == null || selectCards.Length < 6)
                return null;
            List<PokerLogic.XY> list = new List<PokerLogic.XY>();
            foreach (var card in selectCards)
            {
                // Counting keeps the order in which ranks first appear, which is high to low for a
                // sorted hand.
                var xy = list.Find(x => x.x == card.GameNum);
                if (xy != null)
                {
                    xy.y++;
                }
                else
                {
                    list.Add(new PokerLogic.XY() { x = card.GameNum, y = 1 });
                }
            }

            int feijiNum = list.Count(x => x.y >= 3);
            if (feijiNum < 2)
            {
                return null;
            }

            // Quads count too, since only ranks with fewer than three cards are dropped.
            list = list.Where(x => x.y >= 3).ToList();
            List<int> li = new List<int>();
            // Adjacent entries one rank apart extend the current run. Example: triples of 12, 11,
            // 10, 9, 5 and 4 give [12, 11, 10, 9], because the gap after 9 stops the scan once
            // four ranks are held.
            for (int i = 0; i < list.Count - 1; i++)
            {
                if (list[i].x - 1 != list[i + 1].x)
                {
                    // A gap ends the run; a shorter run before it is not part of the flight.
                    if (li.Count > 3) break;
                    li.Clear();
                }
                else
                {
                    if (!li.Contains(list[i].x))
                    {
                        li.Add(list[i].x);
                    }

                    if (!li.Contains(list[i + 1].x))
                    {
                        li.Add(list[i + 1].x);
                    }
                }
            }

            // Otherwise the last run found is returned, so triples of just 9 and 8 yield [9, 8],
            // which CheckFeiJi ignores.
            return li;
        }

        /// <summary>
        /// Returns the 1-based seat holding the lowest Flower-1 card of GameNum 3 to 13, or 0 when
        /// none was dealt. For example, in a two-seat game where the Flower-1 3 stayed in the deck,
        /// the Flower-1 4 decides.
        /// </summary>
        private byte GetHeiTao3Pos()
        {
            byte pos = 0x00;
            // Ranks are tried from low to high, and seats in order within each rank.
            for (byte iNum = 3; iNum < 14; iNum++)
            {
                for (byte ipos = 0; ipos < GamePack.Info.PlayNum; ipos++)
                {
                    for (int i = GamePack.CardPack.Cards[ipos].CardInfos.Length - 1; i >= 0; i--)
                    {
                        if (GamePack.CardPack.Cards[ipos].CardInfos[i].Flower != 1)
                        {
                            continue;
                        }

                        // Hands are scanned from their low end upward, so once a card is above
                        // iNum no later card in that hand can match.
                        if (GamePack.CardPack.Cards[ipos].CardInfos[i].GameNum > iNum)
                        {
                            break;
                        }
                        else if (GamePack.CardPack.Cards[ipos].CardInfos[i].GameNum == iNum)
                        {
                            pos = (byte)(ipos + 1);
                            return pos;
                        }
                    }
                }
            }

            return pos;
        }

        /// <summary>
        /// 获取红桃10的位置
        /// </summary>
        /// <returns></returns>
        private byte GetHongTaoShiPos()
        {
            // Returns the 1-based seat holding the Flower-2 card of GameNum 10, or 0 when it was
            // not dealt.
            byte pos = 0x00;
            for (byte ipos = 0; ipos < GamePack.Info.PlayNum; ipos++)
            {
                for (int i = GamePack.CardPack.Cards[ipos].CardInfos.Length - 1; i >= 0; i--)
                {
                    if (GamePack.CardPack.Cards[ipos].CardInfos[i].Flower != 2)
                    {
                        continue;
                    }

                    if (GamePack.CardPack.Cards[ipos].CardInfos[i].GameNum == 10)
                    {
                        pos = (byte)(ipos + 1);
                        return pos;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Steps to the next 1-based seat and wraps PlayNum around to 1; for example, 3 becomes 1
        /// at a three-seat table. A seat of 0 throws.
        /// </summary>
        private byte GetNextPos(byte pos)
        {
            if (pos <= 0)
                throw new Exception("参数错误" + pos);
            byte nextPos = (byte)(pos + 1);
            if (nextPos > GamePack.Info.PlayNum)
            {
                nextPos = 1;
            }

            return nextPos;
        }

        /// <summary>
        /// Decides whether the game has ended and sets OverPos. With a bidder, the bidder wins by
        /// emptying its hand, and loses as soon as any other seat plays cards. Without one, the
        /// first seat with no cards wins.
        /// </summary>
        private bool IsGameOver(byte chupaoPos)
        {
            //包有人出完了
            if (GamePack.Info.BaoPos > 0 && GamePack.Info.ShenYuCard[GamePack.Info.BaoPos - 1] == 0)
            {
                // The bidder's empty hand is checked before anything else.
                GamePack.Info.OverPos = GamePack.Info.BaoPos;
                return true;
            }
            else if (GamePack.Info.BaoPos > 0 && chupaoPos > 0)
            {
                //包庄未赢
                bool baoLost = GamePack.Info.BaoPos != chupaoPos;
                // A real play by anyone but the bidder ends the game at once, and that seat
                // becomes OverPos.
                if (baoLost)
                {
                    GamePack.Info.OverPos = chupaoPos;
                }

                return baoLost;
            }
            else
            {
                // Only the seat that just played can be empty here, so scanning in seat order
                // finds it.
                for (int i = 0; i < GamePack.Info.PlayNum; i++)
                {
                    if (GamePack.Info.ShenYuCard[i] <= 0)
                    {
                        GamePack.Info.OverPos = (byte)(i + 1);
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// 检查玩家出的牌是否合法
        /// </summary>
        /// <param name="payCard"></param>
        /// <returns></returns>
        public bool CheckChuPai(PlayOutCardPdkF payCard)
        {
            // Accepts seats 1 to 3 only, a fixed bound separate from PlayNum.
            if (payCard.Pos <= 0 || payCard.Pos > 3)
                return false;

            //是否出的是相同id的牌型
            if (PokerLogic.CheckSameId(payCard.Ids))
            {
                Log($"玩家出了相同ID的牌型，{payCard}",DebugLevel.Error);
                return false;
            }

            // A new trick's leader may not pass.
            if (GamePack.Info.MaxPlayCard.GameNum == 0 && payCard.Type == CardType1.Pass)
                return false;

            //第一次发牌就出炸弹需要客户端判断是否为无效牌，如果为无效牌只能选不出牌
            if (GamePack.Info.MaxPlayCard.GameNum > 0 && payCard.Type == CardType1.Pass)
            {
                // Without BiYa, a pass is always allowed unless XiaJiaBaoDan is on, the top play
                // is a single, and the next seat holds one card. In that case it must pass the
                // no-bigger test below.
                if (!Rule.BiYa && !Rule.XiaJiaBaoDan)
                    return true;
                // These early returns cover the cases with no BiYa and no single-card warning from
                // the next seat.
                if (!Rule.BiYa && Rule.XiaJiaBaoDan && GamePack.Info.MaxPlayCard.Type != CardType1.DAN_ZHANG)
                    return true;
                if (!Rule.BiYa && Rule.XiaJiaBaoDan && GamePack.Info.ShenYuCard[GetNextPos(payCard.Pos) - 1] != 1)
                    return true;
            }

            //玩家必须验证是否手上拥有牌,如果该玩家已经出了这个牌那么需要验证无效
            if (!CheckPaiIsInHand(payCard.Ids, payCard.Pos))
                return false;

            //出的牌型与点数必须与手上实际的牌一致
            if (payCard.Type != CardType1.Pass && !CheckPaiType(payCard))
                return false;

            // A GameNum-14 bomb is allowed only when AAAIsZhaDan is on.
            if (!Rule.AAAIsZhaDan && payCard.Type == CardType1.ZHADAN && payCard.GameNum == 14)
                return false;

            if (!Rule.SiDai2 && payCard.Type == CardType1.SIDAI_2)
                return false;
            if (!Rule.SiDai3 && payCard.Type == CardType1.SIDAI_3)
                return false;

            //可以顶牌且比牌为B1-B5
            if ((Rule.BiYa || (Rule.XiaJiaBaoDan && GamePack.Info.MaxPlayCard.Type == CardType1.DAN_ZHANG && GamePack.Info.ShenYuCard[GetNextPos(payCard.Pos) - 1] == 1)) && payCard.Type == CardType1.Pass)
            {
                // Reached only by a pass under BiYa, or under the single-card warning: the pass is
                // legal only when the held cards cannot beat the top play.
                var li = GamePack.CardPack.Cards[payCard.Pos - 1].CardInfos.Where(x => x.GameState == 1).ToArray();
                return !PdkCardAlgorithm.CheckHaveBigger(GamePack.Info.MaxPlayCard, li, GamePack.CardPack.Cards[GamePack.Info.MaxPlayCard.Pos - 1].CardInfos, Rule.AAAIsZhaDan);
            }
            else
            {
                //不能直接顶牌的时候，判断是否有足够的牌
                int cardnum = GamePack.Info.ShenYuCard[payCard.Pos - 1];

                // Kickers may be short only when the hand itself is too small. Example:
                // triple-plus-two needs 5 cards unless fewer than 5 remain.
                if (payCard.Type == CardType1.SAN_DAI_ER && cardnum >= 5 && payCard.Ids.Length < 5)
                    return false;

                if (payCard.Type == CardType1.SIDAI_3 && cardnum >= 7 && payCard.Ids.Length < 7)
                    return false;

                if (payCard.Type == CardType1.SIDAI_2 && cardnum >= 6 && payCard.Ids.Length < 6)
                    return false;

                // A flight of n triples needs n × 5 cards when the hand holds that many. For
                // example, two triples need 10, and it may not have fewer triples than the top
                // play.
                if (payCard.Type == CardType1.FEIJI)
                {
                    if (cardnum >= 10 && payCard.Ids.Length < 10)
                        return false;
                    //判断飞机数是否与最大牌大
                    int feijiNum = PokerLogic.GetFeiJiCount(GetCardByIds(payCard.Pos, payCard.Ids));
                    int feiSandaiNum = feijiNum * 3 + feijiNum * 2;
                    if (cardnum >= feiSandaiNum && payCard.Ids.Length < feiSandaiNum)
                        return false;

                    int curmax = PokerLogic.GetFeiJiCount(GetCardByIds(GamePack.Info.MaxPlayCard.Pos,
                        GamePack.Info.MaxPlayCard.Ids));
                    if (feijiNum < curmax)
                        return false;
                }

                // A lead may be any valid type.
                if (GamePack.Info.MaxPlayCard.GameNum == 0)
                {
                    return payCard.Type != CardType1.Pass; //不是每一轮的首打不能pass
                }

                // For these four types, the same card count and a higher GameNum are both
                // required; other same-type plays need only a higher GameNum.
                if (GamePack.Info.MaxPlayCard.Type == payCard.Type)
                {
                    if (payCard.Type == CardType1.DAN_ZHANG || payCard.Type == CardType1.SAN_DAI_ER || payCard.Type == CardType1.SHUN_ZI || payCard.Type == CardType1.LIANDUI
                        )
                    {
                        return payCard.Ids.Length == GamePack.Info.MaxPlayCard.Ids.Length &&
                               payCard.GameNum > GamePack.Info.MaxPlayCard.GameNum;
                    }
                    else
                    {
                        return payCard.GameNum > GamePack.Info.MaxPlayCard.GameNum;
                    }
                }
                else
                {
                    // Against a non-bomb, only a bomb of another type wins; a bomb can be beaten
                    // only by a higher bomb of the same type.
                    if (GamePack.Info.MaxPlayCard.Type != CardType1.ZHADAN)
                        //上家不为炸弹的情况
                        return payCard.Type == CardType1.ZHADAN;

                    return false;
                }
            }
        }

        /// <summary>
        /// 检查玩家出的牌是否在他手上
        /// </summary>
        /// <param name="Ids"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        private bool CheckPaiIsInHand(byte[] Ids, int pos)
        {
            // Requires each id to match a card still held by the 1-based seat; a pass with no ids
            // is accepted.
            if (pos <= 0 || pos > GamePack.Info.PlayNum)
                return false;
            //出牌的牌是null处理，没有牌可出
            if (Ids == null || Ids.Length == 0)
                return true;

            pos--;
            int count = 0;
            foreach (var id in Ids)
            {
                foreach (var ci in GamePack.CardPack.Cards[pos].CardInfos)
                {
                    if (ci.ID == id && ci.GameState == 1)
                    {
                        count++;
                        break;
                    }
                }
            }

            // Duplicate ids were already refused by CheckSameId, so each match counts a different
            // card.
            return count == Ids.Length;
        }

        /// <summary>
        /// 根据出牌的id重新计算牌型与点数，检查是否与玩家出的一致
        /// </summary>
        /// <param name="payCard"></param>
        /// <returns></returns>
        private bool CheckPaiType(PlayOutCardPdkF payCard)
        {
            // Rebuilds the play from the seat's held cards and requires the claimed type and
            // GameNum to match, so a client cannot mislabel its cards.
            if (payCard.Ids == null || payCard.Ids.Length == 0)
                return false;
            var hand = GamePack.CardPack.Cards[payCard.Pos - 1].CardInfos.Where(x => x.GameState == 1).ToArray();
            var cards = hand.Where(x => payCard.Ids.Contains(x.ID)).ToArray();
            if (cards.Length != payCard.Ids.Length)
                return false;
            if (!PdkCardAlgorithm.GetOutCard(cards, hand, Rule, out var outCard))
                return false;
            return outCard.Type == payCard.Type && outCard.GameNum == payCard.GameNum;
        }
        
        /// <summary>
        /// Zero-sum bomb tally: the bomber gains num × (seats − 1) and every other seat loses num.
        /// Example with three seats: +2, −1, −1, which settles as +20, −10, −10.
        /// </summary>
        private void AddZhaDanCount(int pos, int num)
        {
            for (int i = 0; i < GamePack.Info.ZhaDans.Length; i++)
            {
                if (i + 1 == pos)
                {
                    GamePack.Info.ZhaDans[i] += num * (GamePack.Info.ZhaDans.Length - 1);
                }
                else
                {
                    GamePack.Info.ZhaDans[i] -= num;
                }
            }
        }
        /// <summary>
        /// Rebuilds Rule each round from the room string, one character per option, and writes
        /// PlayNum into the current pack. The string needs at least 12 characters, and a character
        /// outside the listed values leaves that option unset.
        /// </summary>
        public void SetFriendGz()
        {
            if (DeskGameDo == null)
                return;

            // Positions: 0 variant, 1 first-lead rule, 2 four-with-kickers, 3 show remaining, 4
            // red ten, 5 BaoZhuang, 6 AAA bomb, 7 next-seat single warning, 8 seats, 9 bomb score,
            // 10 deposit minutes, 11 HeiTao3BiChu.
            string gz = DeskGameDo.GetRoomGz();
            Rule = new PdkRule();
            Rule.BiYa = true;
            // BiYa is on by default, and GuanPai is the only variant that turns it off.
            if (gz[0] == '0')
            {
                Rule.JingDianWanFa = true;
            }
            else if (gz[0] == '1')
            {
                Rule.Zhang15 = true;
            }
            else if (gz[0] == '2')
            {
                Rule.GuanPai = true; //关牌要求必须是比牌模式
                Rule.BiYa = false;
            }

            if (gz[1] == '0')
            {
                Rule.ShouJu3 = true;
            }
            else if (gz[1] == '1')
            {
                Rule.MeiJu3 = true;
            }

            if (gz[2] == '0')
            {
                Rule.SiDai3 = true;
            }
            else if (gz[2] == '1')
            {
                Rule.SiDai2 = true;
            }

            // '0' seats two players and '1' seats three; any other value keeps the pack's default.
            if (gz[8] == '0')
            {
                GamePack.Info.PlayNum = 2;
            }
            else if (gz[8] == '1')
            {
                GamePack.Info.PlayNum = 3;
            }


            //是否显示剩余牌
            Rule.XianShenYuPai =  gz[3] == '1';

            //红桃10扎鸟
            Rule.HongTao10ZhaNiao = gz[4] == '1';

            //是否包庄
            Rule.BaoZhuang = gz[5] == '1';

            Rule.AAAIsZhaDan = gz[6] == '1';

            Rule.XiaJiaBaoDan = gz[7] == '1';

            /*托管
            0 不开通
            1 1分钟
            2 3分钟
            3 5分钟
             **/
            switch (gz[10])
            {
                case '0':
                    // The minutes are read by SetAutoReadTime, which turns them into desk seconds.
                    Rule.TuoGuanNum = 0;
                    break;
                case '1':
                    Rule.TuoGuanNum = 1;
                    break;
                case '2':
                    Rule.TuoGuanNum = 3;
                    break;
                case '3':
                    Rule.TuoGuanNum = 5;
                    break;
                default: break;
            }
            /*
            扎弹得分
            0 不开启
            1 开启
             **/
            Rule.ZhaDanDeFen = gz[9] == '1';

            //黑桃3
            Rule.HeiTao3BiChu = gz[11] == '1';

        } 

        /// <summary>
        /// 包庄托管
        /// </summary>
        private void  BaoZhuangTuoGuan()
        {

            // Server-only BaoZhuang deposit step, run on each tick of state 3; nothing happens
            // while no seat is on deposit.
            int num = 0;
            for (int i = 0; i < GamePack.Info.PlayNum; i++)
            {
                var client = DeskGameDo.desk[i];
                if(client != null &&client.isDePosit)
                {
                    num++;
                }    
            }
            if(num == 0) return;

            //是否有玩家托管机器人
            for (byte i = 0; i < GamePack.Info.PlayNum; i++)
            {
                // Each deposited seat that has not answered declines with 2.
                var client = DeskGameDo.desk[i];
                if (GamePack.Info.BaoZhuang[i] == 0&&client!=null&&client.isDePosit)
                {
                    GamePack.Info.BaoZhuang[i] = 2;
                }
            }
            Debug.Info("包庄托管!GameDo");
            // GameBaoZhuang then prompts the next unanswered seat or settles the bid.
            GameDo();

        }

        /// <summary>
        /// Finds the tip group that starts with the Flower-1 card of GameNum 3, but only while
        /// every seat still holds the same number of cards, before anyone has played. Exceptions
        /// are logged and return false.
        /// </summary>
        private bool GetHei3Index(List<List<TCardInfoPdkF>> cards, out int index)
        {
            index = -1;
            try
            {
                if (cards == null || cards.Count <= 0)
                    return false;
                bool noOnePlayed;
                // Two seats compare two counts, anything else compares three.
                if (GamePack.Info.PlayNum == 2)
                {
                    noOnePlayed = GamePack.Info.ShenYuCard[0] == GamePack.Info.ShenYuCard[1];
                }
                else
                {
                    noOnePlayed = GamePack.Info.ShenYuCard[0] == GamePack.Info.ShenYuCard[1] &&
                           GamePack.Info.ShenYuCard[1] == GamePack.Info.ShenYuCard[2];
                }
                if (!noOnePlayed)
                    return false;

                for (int i = 0; i < cards.Count; i++)
                {
                    if (cards[i] == null || cards[i].Count <= 0)
                        continue;
                    if (cards[i][0].Flower == 1 && cards[i][0].GameNum == 3)
                    {
                        index = i;
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Debug.Error("返回黑桃三的下标 msg:" + ex.Message +",code:" + ex.StackTrace);
            }

            return false;
        }
        /// <summary>
        /// 打牌流程托管
        /// </summary>
        private void  DaPaiTuoGuan()
        {

            // Server-only deposit step for state 4. It builds ActivePlayCard for the seat on turn
            // and applies it through GameDo, skipping CheckPack.
            int pos = GamePack.Info.WhoPlay - 1;
            var client = DeskGameDo.desk[pos];

            if (client == null)
                return;

            // Under BiYa an online seat acts only on deposit, while an offline seat also acts when
            // following a top play. Without BiYa only deposited seats act.
            if (Rule.BiYa)
            {
                if (client.outline == 0)
                {
                    if (!client.isDePosit)
                        return;
                }
                else
                {
                    if (!client.isDePosit && GamePack.Info.MaxPlayCard.GameNum <= 0)
                        //玩家的牌局变化才发包，上次出牌自动出5，7，6分或是自动出炸弹不需要发包
                        return;
                }

            }
            else
            {
                //不比牌玩家掉线不会自动出默认5 7 6分
                if (!client.isDePosit)
                    return;
            }


            // Leading a trick: tips come from GetTipCard over the held cards, and the lead is
            // recorded as a single with the rank of the chosen group's first card.
            if (GamePack.Info.MaxPlayCard.GameNum <= 0)
            {
                //第一手
                var leadTips = PdkCardAlgorithm.GetTipCard(GamePack.Info.MaxPlayCard, GamePack.CardPack.Cards[GamePack.Info.WhoPlay - 1].CardInfos.Where(x => x.GameState == 1).ToArray(), GamePack.Info.MaxPlayCard.Pos == 0 ? null : GamePack.CardPack.Cards[GamePack.Info.MaxPlayCard.Pos - 1].CardInfos, Rule.AAAIsZhaDan);
                // The first tip is taken, or the last when XiaJiaBaoDan is on and the next seat
                // holds one card.
                int selPos = Rule.XiaJiaBaoDan && GamePack.Info.ShenYuCard[GetNextPos(GamePack.Info.WhoPlay) -1] == 1 ? leadTips.Count - 1 : 0;

                // In a first round of a HeiTao3BiChu room, the group holding the 3 is played if
                // nobody has played yet.
                if (Rule.HeiTao3BiChu && logicMemory.WarCount == 0)
                {
                    if (GetHei3Index(leadTips, out var index) && index >= 0)
                    {
                        selPos = index;
                    }
                }

                PlayOutCardPdkF sendCard = new PlayOutCardPdkF()
                {
                    Pos = GamePack.Info.WhoPlay,
                    Type = CardType1.DAN_ZHANG,
                    GameNum = leadTips[selPos][0].GameNum,
                    Ids = leadTips[selPos].Select(x => x.ID).ToArray()
                };
                Log($"who:{GamePack.Info.WhoPlay}先出 ,托管出的牌：{sendCard}", DebugLevel.Info);
                GamePack.Info.ActivePlayCard = sendCard;
            }
            else
            {
                var allCard = GamePack.CardPack.Cards[GamePack.Info.WhoPlay - 1].CardInfos.Where(x => x.GameState == 1).ToArray();
                // Following: with no tip the seat passes, even when it is offline and not on
                // deposit.
                var tips = PdkCardAlgorithm.GetTipCard(GamePack.Info.MaxPlayCard, allCard, GamePack.Info.MaxPlayCard.Pos == 0 ? null : GamePack.CardPack.Cards[GamePack.Info.MaxPlayCard.Pos - 1].CardInfos, Rule.AAAIsZhaDan, true);
                //从手牌里取后最后一个最小的
                PlayOutCardPdkF followCard = new PlayOutCardPdkF()
                {
                    Pos = GamePack.Info.WhoPlay
                };

                if (tips == null || tips.Count <= 0)
                {
                    followCard.Type = CardType1.Pass;
                }
                else
                {
                    //从任务托管自动出牌
                    if (client.outline == 1 && !client.isDePosit)
                        return;

                    // The play is a bomb when the last tip is one; otherwise it takes the top
                    // play's type.
                    followCard.Type = PdkCardAlgorithm.IsZhaDan(tips[tips.Count - 1].ToArray(), Rule.AAAIsZhaDan, true)
                        ? CardType1.ZHADAN
                        : GamePack.Info.MaxPlayCard.Type;

                    // The last tip is taken, except the first when the play is a single and the
                    // next seat holds one card.
                    int selPos = Rule.XiaJiaBaoDan && GamePack.Info.ShenYuCard[GetNextPos(GamePack.Info.WhoPlay) - 1] == 1 && followCard.Type == CardType1.DAN_ZHANG ? 0 : tips.Count - 1;
                    followCard.GameNum = tips[selPos][0].GameNum;
                    followCard.Ids = tips[selPos].Select(x => x.ID).ToArray();
                    //托管三带一弯折处理 处理成三带二
                    if (followCard.Type == CardType1.FEIJI || followCard.Type == CardType1.SAN_DAI_ER)
                    {
                        // Adds two kickers for every three cards in the chosen tip. Example: a
                        // 3-card triple gets 2, and a 6-card flight gets 4.
                        var dui = followCard.Ids.Length / 3 * 2;
                        var shengyu = allCard.Except(tips[selPos]);
                        List<TCardInfoPdkF> withKickers = new List<TCardInfoPdkF>(16);
                        withKickers.AddRange(tips[selPos]);
                        // The rest of the hand is high to low, so reversing it takes the lowest
                        // cards first; a shorter hand gives only what it holds.
                        withKickers.AddRange(shengyu.Reverse().Take(dui));
                        followCard.Ids = withKickers.Select(x => x.ID).ToArray();
                    }

                }

                Log($"who:{GamePack.Info.WhoPlay}跟牌 pai:{GamePack.Info.MaxPlayCard}托管出的牌：{followCard}", DebugLevel.Info);
                GamePack.Info.ActivePlayCard = followCard;
            }

            Debug.Info("打牌托管GameDo!");
            // Applies the play through GameDaPai at once.
            GameDo();
        }

        /// <summary>
        /// Resets the round memory and the tick count; GameStart calls this before reading or
        /// setting any logicMemory field.
        /// </summary>
        public void LoadInit()
        {
            logicMemory.Init();
            TimeNum = 0;
        }

        #endregion
    }
}
