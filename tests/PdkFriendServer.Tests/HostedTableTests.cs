/*
 * Drives PdkGameDo on a Desk of three PlayerDataAsyc seats. It feeds the game packets through
 * DoZyxPack, time through OnTime and saved memory through LoadMem, then reads back the memory it
 * saved (SavedData) and the packs it sent each seat (SentPacks). The Table helper ties this
 * together: StartAndDeal or Load sets up a game, and Play or Pass builds a claim and reports
 * whether seat 0 was sent a new pack. Memory deserializes the whole saved pack, so each check sees
 * the state as of the game's last save. The tests cover the deal, bidding, play legality, deposit
 * autoplay, reconnection, reloading memory in both formats and end-of-game scores.
 */
using GameData;
using GameFix.PaoDeKuaiF;
using GameMessage.PaoDeKuaiF;
using PdkFriendServer.GlobalManager;
using Server;
using Server.Core;
using Server.Data;
using Server.Pack;
using static PdkFriendServer.Tests.Cards;

namespace PdkFriendServer.Tests;

/// <summary>PdkGameDo run on the game server stand-in, as the server joins it.</summary>
public class HostedTableTests
{
    /// <summary>
    /// 000111111111: classic 16 cards, spade 3 first, four-with-three, remaining counts, heart-10 bird, bidding,
    /// three aces, next-seat-single rule, three players, bomb score, 1-minute deposit, spade 3 must lead.
    /// </summary>
    private const string Classic = "000111111111";

    /// <summary>One desk with three players, by default all MessagePack clients.</summary>
    private sealed class Table
    {
        /// <summary>
        /// Indexed 0 to 2, while seat numbers inside packets (WhoPlay, FistPlay, OverPos, Pos) run
        /// 1 to 3, which is why Play reads Cards[seat - 1].
        /// </summary>
        public readonly PlayerDataAsyc[] Players;
        public readonly Desk Desk;
        public PdkGameDo Game;

        public Table(string gz, params PlayerDataAsyc[] players)
        {
            // With no players given, all three seats are version 47 clients, so LastSent reads
            // every seat as MessagePack.
            Players = players.Length > 0 ? players : new[] { Client(47), Client(47), Client(47) };
            Desk = new Desk(gz, Players);
            Game = new PdkGameDo(Desk);
        }

        /// <summary>The last memory the game saved: the whole pack, nothing hidden.</summary>
        public PdkGamePack Memory => MessagePackHelper.Deserialize<PdkGamePack>(Game.SavedData);

        /// <summary>
        /// A seat with no entry in SentPacks counts as zero, which is how a robot seat shows it was
        /// sent nothing.
        /// </summary>
        public int SentCount(int seat) => Game.SentPacks.TryGetValue(seat, out var list) ? list.Count : 0;

        /// <summary>The last pack a seat was sent, read in its client's format.</summary>
        public PdkGamePack LastSent(int seat)
        {
            // Takes the newest pack with [^1]; the indexer throws for a seat that was never sent
            // anything.
            byte[] data = Game.SentPacks[seat][^1];
            // Version 47 and above is read as MessagePack bytes; 46 and below as UTF-8 JSON text
            // through JsonPack, as for Client(46).
            return Players[seat].ClientVer > 46
                ? MessagePackHelper.Deserialize<PdkGamePack>(data)
                : JsonPack.GetData<PdkGamePack>(System.Text.Encoding.UTF8.GetString(data));
        }

        public void Tick(int times)
        {
            // Each step passes 1000 to OnTime; the tests measure waits in these steps, such as the
            // five after StartWar.
            for (int i = 0; i < times; i++) Game.OnTime(1000);
        }

        public void StartAndDeal()
        {
            Game.StartWar();
            // Five steps are enough here for the deal to finish and reach GameZT 3, which the
            // bidding test checks.
            Tick(5);
        }

        /// <summary>Restores a game in play: seat 1 to lead, the given ranks in each hand.</summary>
        public void Load(string[] hands, Action<PdkLogicInfo> setup = null)
        {
            var pack = new PdkGamePack();
            pack.Init(3);
            // The suit counter is shared by all three seats, so a rank held in two hands gets
            // different flowers and IDs: with "4 6" in seats 2 and 3, seat 2's 4 is flower 1 (ID
            // 4) and seat 3's is flower 2 (ID 17).
            var suits = new Dictionary<int, int>();
            for (int seat = 0; seat < 3; seat++)
            {
                pack.CardPack.Cards[seat].CardInfos = Hand(hands[seat])
                    .Select(c => Card(c.GameNum, suits[c.GameNum] = suits.GetValueOrDefault(c.GameNum) + 1)).ToArray();
                // The remaining-card count must match the hand length, or later plays are counted
                // against the wrong total.
                pack.Info.ShenYuCard[seat] = (byte)pack.CardPack.Cards[seat].CardInfos.Length;
            }
            // GameZT 4 is the state the bidding test reaches once every seat has answered, so the
            // loaded game starts in play.
            pack.Info.GameZT = 4;
            pack.Info.FistPlay = pack.Info.WhoPlay = 1;
            // Runs after the defaults so a test can override them, such as BaoPos, the bird seat
            // or the bomb counts.
            setup?.Invoke(pack.Info);
            Game.LoadMem(MessagePackHelper.Serialize(pack), false);
            Game.LoadMemSuccess();
            // SaveData makes SavedData, which Memory reads, hold the loaded pack before any move
            // is made.
            Game.SaveData(MessagePackHelper.Serialize(pack));
        }

        /// <summary>Sends a packet; true when the game took it and sent the table on.</summary>
        public bool Send(PdkLogicInfo info)
        {
            // Acceptance is judged by seat 0's sent count, whichever seat plays; a refused packet
            // leaves that count unchanged.
            int before = SentCount(0);
            Game.DoZyxPack(new GamePack { IsBinary = true, Data = MessagePackHelper.Serialize(info) });
            return SentCount(0) > before;
        }

        /// <summary>A seat plays cards of the given ranks from its hand (none: a pass), claiming what they are.</summary>
        public bool Play(int seat, string ranks, CardType1? type = null, int? rank = null)
        {
            // Only cards still held (GameState 1) are offered, so cards already played cannot be
            // picked again.
            var hand = Memory.CardPack.Cards[seat - 1].CardInfos.Where(c => c.GameState == 1).ToArray();
            var cards = Pick(hand, ranks);
            // The classification uses a fixed PdkRule, not the desk's, and its return value is
            // ignored; it only supplies the default type and rank, and the game's own check
            // decides.
            PdkCardAlgorithm.GetOutCard(cards, hand, new PdkRule { SiDai2 = true, SiDai3 = true, AAAIsZhaDan = true }, out var play);
            // The type and rank overrides let a test make a false claim, such as a pair of 5s
            // called a single or ranked 9.
            return Send(Claim(seat, cards, type ?? play.Type, rank ?? play.GameNum));
        }

        public bool Pass(int seat) => Send(Claim(seat, Array.Empty<TCardInfoPdkF>(), CardType1.Pass, 0));

        public static PdkLogicInfo Claim(int seat, TCardInfoPdkF[] cards, CardType1 type, int rank) =>
            new PdkLogicInfo { WhoPlay = (byte)seat, ActivePlayCard = Cards.Play(type, rank, cards, seat) };
    }

    private static PlayerDataAsyc Client(int version) => new PlayerDataAsyc { ClientVer = version };

    [Theory]
    [InlineData(Classic, 16)]
    [InlineData("100111111111", 15)]
    public void Deal_SendsEachClientOnlyItsOwnHandInItsFormat(string gz, int perSeat)
    {
        // Seat 0 reads MessagePack, seat 1 reads JSON and seat 2 is a robot, so both formats and
        // the no-send case are covered.
        var table = new Table(gz, Client(47), Client(46), new PlayerDataAsyc { isRobot = true });
        table.StartAndDeal();

        var memory = table.Memory;
        var all = memory.CardPack.Cards.SelectMany(s => s.CardInfos).ToArray();
        // Distinct IDs prove no card is dealt twice: 48 for the 16-card deal and 45 for the
        // 15-card one.
        Assert.Equal(perSeat * 3, all.Select(c => c.ID).Distinct().Count());
        for (int seat = 0; seat < 2; seat++)
        {
            var sent = table.LastSent(seat).CardPack.Cards;
            Assert.Equal(memory.CardPack.Cards[seat].CardInfos, sent[seat].CardInfos);
            // The other seats' cards still arrive, but each with ID 0, so a client never learns a
            // card it does not hold.
            Assert.All(sent.Where((_, i) => i != seat).SelectMany(s => s.CardInfos), c => Assert.Equal(0, c.ID));
        }
        Assert.Equal(0, table.SentCount(2));
        Assert.NotEmpty(table.Game.HuiFang);

        // The lowest spade leads, the heart 10's seat is the bird, and at most one bomb is dealt.
        int SeatOf(Func<TCardInfoPdkF, bool> which) => Array.FindIndex(memory.CardPack.Cards, s => s.CardInfos.Any(which)) + 1;
        int lowestSpade = all.Where(c => c.Flower == 1).Min(c => c.GameNum);
        // SeatOf adds 1 to FindIndex, giving a one-based seat comparable with FistPlay.
        Assert.Equal(SeatOf(c => c.Flower == 1 && c.GameNum == lowestSpade), memory.Info.FistPlay);
        // ID 23 under Cards.Card's formula is flower 2 with number 10 ((2 - 1) * 13 + 10).
        Assert.Equal(SeatOf(c => c.ID == 23), memory.Info.HongTaoShiPos);
        // Counts, across all hands, each rank held four times plus three aces held together.
        Assert.True(memory.CardPack.Cards.Sum(s => s.CardInfos.GroupBy(c => c.GameNum).Count(g => g.Count() == 4 || (g.Key == 14 && g.Count() == 3))) <= 1);
    }

    [Fact]
    public void Bidding_TakesAnswersFromBothFormatsAndTheTimer()
    {
        var table = new Table(Classic, Client(47), Client(46), new PlayerDataAsyc { isRobot = true });
        table.StartAndDeal();
        // GameZT 3 is the bidding state that each answer below is sent in.
        Assert.Equal(3, table.LastSent(0).Info.GameZT);

        // An answer of 3 is refused: nothing is sent and seat 1's bid stays 0.
        Assert.False(table.Send(new PdkLogicInfo { WhoPlay = 1, BaoZhuang = new byte[] { 3, 0, 0 } }));
        Assert.Equal(0, table.Memory.Info.BaoZhuang[0]);

        // Goes through the JsonData path instead of binary, for seat 2.
        table.Game.DoZyxPack(new GamePack { JsonData = JsonPack.GetJson(new PdkLogicInfo { WhoPlay = 2, BaoZhuang = new byte[] { 0, 2, 0 } }) });
        Assert.Equal(2, table.Memory.Info.BaoZhuang[1]);

        table.Players[2].SetDeposit(true);
        // The deposited robot seat is answered by the timer within five steps, with 2.
        table.Tick(5);
        Assert.Equal(2, table.Memory.Info.BaoZhuang[2]);

        // The last answer is accepted. With every seat answering 2, BaoPos stays 0, play starts
        // and the first player is the one to play.
        Assert.True(table.Send(new PdkLogicInfo { WhoPlay = 1, BaoZhuang = new byte[] { 2, 0, 0 } }));
        var info = table.Memory.Info;
        Assert.Equal(4, info.GameZT);
        Assert.Equal(0, info.BaoPos);
        Assert.Equal(info.FistPlay, info.WhoPlay);
    }

    [Fact]
    public void Play_TakesLegalPlaysAndRefusesTheRest()
    {
        var table = new Table(Classic);
        table.Load(new[] { "3 5 5 9 K", "4 6 10 Q 2", "J J Q Q A A" });

        // WhoPlay is 1 after Load, so seat 2 is refused for playing out of turn.
        Assert.False(table.Play(2, "4"));
        // Seat 1 claims a card taken from seat 2's hand (Cards[1]), which is refused.
        Assert.False(table.Send(new PdkLogicInfo { WhoPlay = 1, ActivePlayCard = Cards.Play(CardType1.DAN_ZHANG, 4, table.Memory.CardPack.Cards[1].CardInfos.Take(1).ToArray(), 1) }));
        // Right cards, wrong type, then right type with wrong rank: both refused before the true
        // claim is taken.
        Assert.False(table.Play(1, "5 5", CardType1.DAN_ZHANG));
        Assert.False(table.Play(1, "5 5", CardType1.DUI_ZI, 9));
        Assert.True(table.Play(1, "5 5"));
        // Seat 1 had 5 cards and played 2, leaving 3.
        Assert.Equal(3, table.Memory.Info.ShenYuCard[0]);
        Assert.Equal(2, table.Memory.Info.WhoPlay);

        Assert.True(table.Pass(2));
        // A single ace cannot answer a pair, and with a pair of aces in hand seat 3 is not allowed
        // to pass.
        Assert.False(table.Play(3, "A"));
        Assert.False(table.Pass(3));
        Assert.True(table.Play(3, "A A"));
        Assert.True(table.Pass(1));
        Assert.True(table.Pass(2));
        var info = table.Memory.Info;
        Assert.Equal(3, info.WhoPlay);
        // Once both others pass, the trick returns to seat 3 with MaxPlayCard cleared, so it leads
        // freely.
        Assert.Equal(0, info.MaxPlayCard.GameNum);

        // Seat 3 now holds J J Q Q, one play: the timer plays it out.
        table.Tick(5);
        Assert.Equal(3, table.Memory.Info.OverPos);
        Assert.Equal(0, table.Memory.Info.ShenYuCard[2]);
    }

    [Fact]
    public void DepositedSeats_PlayAGameOutAndTheNextGameLetsTheWinnerLead()
    {
        var table = new Table(Classic);
        table.StartAndDeal();
        foreach (var player in table.Players) player.SetDeposit(true);
        // Capped at 5000 steps so a game that never ends fails the test instead of hanging it.
        for (int i = 0; i < 5000 && table.Game.isFighting; i++) table.Tick(1);

        Assert.False(table.Game.isFighting);
        Assert.Equal(60, table.Desk.deskinfo.rule.RuleEx.AutoDeposit);
        // Scores under key 8 across the three seats sum to zero.
        Assert.Equal(0, Enumerable.Range(0, 3).Sum(seat => table.Game.PlayerValues[(seat, 8)]));
        Assert.Equal(1, table.Desk.GetDeskInt(8));
        int winner = table.Memory.Info.OverPos;
        Assert.InRange(winner, 1, 3);

        table.StartAndDeal();
        // The second deal's first player is the first game's winner.
        Assert.Equal(winner, table.Memory.Info.FistPlay);
    }

    [Fact]
    public void CancelDepositPacket_ClearsTheSeatsDeposit()
    {
        var table = new Table(Classic, Client(46), Client(46), Client(46));
        table.StartAndDeal();
        table.Players[0].SetDeposit(true);
        // The two packets differ only in their second element: 1 leaves the deposit set, 0 clears
        // it.
        table.Game.DoZyxPack(new GamePack { JsonData = "[0,1]" });
        Assert.True(table.Players[0].isDePosit);
        table.Game.DoZyxPack(new GamePack { JsonData = "[0,0]" });
        Assert.False(table.Players[0].isDePosit);
    }

    [Fact]
    public void ReconnectAndLoadMem_SendTheTableAgain()
    {
        var table = new Table(Classic, Client(47), Client(46), new PlayerDataAsyc { isRobot = true });
        table.StartAndDeal();
        var hands = table.Memory.CardPack.Cards;

        // Reconnect(-1) resends to every client seat, taking seats 0 and 1 from one pack each to
        // two; the robot stays at 0.
        table.Game.Reconnect(-1);
        Assert.Equal(new[] { 2, 2, 0 }, Enumerable.Range(0, 3).Select(table.SentCount));
        // A single seat's reconnect resends only to that seat.
        table.Game.Reconnect(1);
        Assert.Equal(new[] { 2, 3, 0 }, Enumerable.Range(0, 3).Select(table.SentCount));
        Assert.Equal(hands[1].CardInfos, table.LastSent(1).CardPack.Cards[1].CardInfos);

        byte[] binary = table.Game.SavedData;
        byte[] json = System.Text.Encoding.UTF8.GetBytes(JsonPack.GetJson(table.Memory));
        foreach (bool isOld in new[] { false, true })
        {
            byte[] saved = isOld ? json : binary;
            // A fresh PdkGameDo on the same desk for each format, so nothing carries over from the
            // running game.
            table.Game = new PdkGameDo(table.Desk);
            table.Game.LoadMem(saved, isOld);
            table.Game.LoadMemSuccess();
            // After a reload every player is left waiting for an operation.
            Assert.All(table.Players, p => Assert.True(p.WaitOperation));
            table.Game.Reconnect(0);
            var restored = table.LastSent(0);
            Assert.Equal(3, restored.Info.GameZT);
            Assert.Equal(hands[0].CardInfos, restored.CardPack.Cards[0].CardInfos);
        }
    }

    [Theory]
    [InlineData(Classic, "8 8 8 3 5", "8 8 8 3", false)]
    [InlineData(Classic, "8 8 8 3", "8 8 8 3", true)]
    [InlineData(Classic, "7 7 7 7 3 4 5 9", "7 7 7 7 3 4 5", true)]
    [InlineData(Classic, "7 7 7 7 3 4 9", "7 7 7 7 3 4", false)]
    [InlineData(Classic, "A A A 5", "A A A", true)]
    [InlineData("000111011111", "A A A 5", "A A A", false)]
    public void CheckChuPai_KickerCountsAndThreeAces(string gz, string hand, string play, bool taken)
    {
        var table = new Table(gz);
        // Seats 2 and 3 keep cards, so seat 1's play does not finish the game on its own.
        table.Load(new[] { hand, "4 6", "4 6" });
        // Three with kickers and four with kickers are taken short of their full kickers only when
        // they empty the hand; three aces alone are accepted under Classic but refused under the
        // rule string that differs in one digit.
        Assert.Equal(taken, table.Play(1, play));
    }

    [Fact]
    public void CheckChuPai_NextSeatSingleForcesABeatWithoutBiYa()
    {
        // 2...: the GuanPai deal, where beating is not forced, with the next-seat-single rule.
        foreach (var (nextSeatCards, passTaken) in new[] { ("8", false), ("8 9", true) })
        {
            var table = new Table("200111111111");
            table.Load(new[] { "3 4", "5 K", nextSeatCards });
            Assert.True(table.Play(1, "4"));
            // Seat 2 may pass only when seat 3 holds more than one card; against a one-card next
            // seat it must beat the single 4.
            Assert.Equal(passTaken, table.Pass(2));
        }
        var noRule = new Table("200111101111");
        noRule.Load(new[] { "3 4", "5 K", "8" });
        Assert.True(noRule.Play(1, "4"));
        // Without that rule digit, the same pass is accepted.
        Assert.True(noRule.Pass(2));
    }

    [Theory]
    [InlineData(5, 1, 0, 0, false, false, 5, -5, 0)]
    [InlineData(5, 3, 0, 2, false, false, 13, -10, -3)]
    [InlineData(5, 3, 0, 1, false, false, 16, -10, -6)]
    [InlineData(16, 3, 0, 0, false, false, 35, -32, -3)]
    [InlineData(5, 3, 1, 0, false, false, 64, -32, -32)]
    [InlineData(5, 3, 2, 0, false, false, 32, -64, 32)]
    [InlineData(5, 3, 1, 2, false, false, 96, -64, -32)]
    [InlineData(5, 3, 0, 0, true, false, 28, -15, -13)]
    [InlineData(5, 3, 0, 0, false, true, 13, 0, -13)]
    public void GameOver_Scores(int seat2Cards, int seat3Cards, int bao, int bird, bool bombs, bool deposit, int s1, int s2, int s3)
    {
        var table = new Table(Classic);
        string Take(string ranks, int count) => string.Join(" ", ranks.Split(' ').Take(count));
        // Seat 1 holds only a 3, so its first play ends the game; the other seats keep the first
        // seat2Cards and seat3Cards ranks of their lists.
        table.Load(new[] { "3", Take("4 5 6 7 8 9 10 J Q K 4 5 6 7 8 9", seat2Cards), Take("A A 2", seat3Cards) }, info =>
        {
            info.BaoPos = (byte)bao;
            info.HongTaoShiPos = (byte)bird;
            // Rows run from plain counts (5 and 1 cards left score 5, -5, 0) to a full 16-card
            // hand (-32) and a BaoPos of 1 (64, -32, -32).
            if (bombs) info.ZhaDans = new[] { 2, -1, -1 };
        });
        if (deposit)
        {
            // With auto-dissolve on and a penalty of 5, the deposited seat 3 takes -13 while seat
            // 2 scores 0.
            table.Desk.deskinfo.rule.RuleEx.DepositAutoDissolve = true;
            table.Desk.deskinfo.rule.RuleEx.OutLinePenaltyPoint = 5;
            table.Players[2].SetDeposit(true);
        }
        Assert.True(table.Play(1, "3"));
        // Up to 20 steps for the scores to appear under seat 0's key 8.
        for (int i = 0; i < 20 && !table.Game.PlayerValues.ContainsKey((0, 8)); i++) table.Tick(1);
        Assert.Equal(new[] { s1, s2, s3 }, Enumerable.Range(0, 3).Select(seat => table.Game.PlayerValues[(seat, 8)]));
    }
}
