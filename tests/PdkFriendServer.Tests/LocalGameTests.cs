/*
 * Runs PdkGameMain with no desk until GameZT reaches 11, either from a pack saved as JSON under
 * gamepack/ or from a fresh deal. Seats are played from typed console input or by the bot that
 * BotTypes names for each seat. Afterwards it checks scores, card counts, output.txt and the rows
 * of training data. The remaining tests call each IPdkBot's DecidePlay on a hand-made PdkBotView
 * and check that PdkCardAlgorithm.GetOutCard accepts the play and gives it the same type.
 */
using GameData;
using GameFix.PaoDeKuaiF;
using GameMessage.PaoDeKuaiF;
using PdkFriendServer.Logic;
using static PdkFriendServer.Tests.Cards;

namespace PdkFriendServer.Tests;

/// <summary>The local console mode: PdkGameMain with no desk, as Program.Main starts it.</summary>
public class LocalGameTests
{
    /// <summary>Typed input that fails the test, instead of waiting forever, once it runs out.</summary>
    private sealed class TypedInput(params string[] lines) : TextReader
    {
        private readonly Queue<string> lines = new(lines);

        /// <summary>
        /// Throwing rather than returning null makes a game that asks for one line too many fail at
        /// once.
        /// </summary>
        public override string ReadLine() => lines.Count > 0 ? lines.Dequeue() : throw new InvalidOperationException("the game asked for more input");
    }

    private static PdkGameMain RunToEnd(string[] botTypes, Action<PdkGameMain> start)
    {
        var game = new PdkGameMain(null);
        // BotTypes is static and set for each run; an empty array also turns BotMode off, so every
        // seat reads the console.
        PdkGameMain.BotTypes = botTypes;
        game.BotMode = botTypes.Length > 0;
        start(game);
        Assert.Equal(11, game.GamePack.Info.GameZT);
        return game;
    }

    /// <summary>Saves a pack with seat 1 holding spades, seat 2 hearts and seat 3 clubs of the given ranks.</summary>
    private static string SavePack(string[] hands, Action<PdkGamePack> setup)
    {
        var pack = new PdkGamePack();
        pack.Init(3);
        for (int seat = 0; seat < 3; seat++)
        {
            // Each seat is given a single flower, so each rank may appear only once in a given
            // hand.
            pack.CardPack.Cards[seat].CardInfos = Hand(hands[seat]).Select(c => Card(c.GameNum, seat + 1)).ToArray();
            pack.Info.ShenYuCard[seat] = (byte)pack.CardPack.Cards[seat].CardInfos.Length;
        }
        setup(pack);
        // Relative paths land in the working folder, which all the tests share.
        Directory.CreateDirectory("gamepack");
        File.WriteAllText("gamepack/saved.txt", JsonPack.GetJson(pack));
        return "gamepack/saved.txt";
    }

    [Fact]
    public void TypedGame_BidsAndPlaysToTheScores()
    {
        // Ids: seat 1 holds 3 8 9, seat 2 holds 18 19, seat 3 holds 30 36.
        string path = SavePack(new[] { "3 8 9", "5 6", "4 10" }, p =>
        {
            // GameZT 3 starts the resumed game at the bidding.
            p.Info.GameZT = 3;
            p.Info.FistPlay = p.Info.WhoPlay = 1;
        });
        var stdin = Console.In;
        Console.SetIn(new TypedInput(
            "1,3", "1,2", "2,2", "3,2",   // a bad answer is asked again; nobody bids, so seat 1 leads
            "p", "3,9", "3",               // a pass on a new trick and a mixed play are refused
            "p", "18",                     // seat 2 can beat, so it may not pass
            "36", "p", "p",                // seat 3 takes the trick
            "30",                          // and plays out
            "p"));                         // the winner is asked once more after the last card
        try
        {
            var game = RunToEnd(Array.Empty<string>(), g => g.Test(path));
            // Seat 3 went out; seat 1 kept 8 and 9 and scores -2, while seat 2, left with one
            // card, scores 0.
            Assert.Equal(new[] { -2, 0, 2 }, game.GamePack.Info.Score);
        }
        finally
        {
            // Console input is restored even when the game throws, so later tests read the real
            // console.
            Console.SetIn(stdin);
        }
        // output.txt is read from the working folder after the game ends.
        Assert.Contains("玩家：3 ，输赢：2", File.ReadAllText("output.txt"));
    }

    [Fact]
    public void Resume_TakesTheSavedTurnWithoutReplayingTheLastPlay()
    {
        // Saved after seat 3 led its jack: seat 1 is to answer it.
        string path = SavePack(new[] { "3 8 9", "5 6", "4 10 J" }, p =>
        {
            p.CardPack.Cards[2].CardInfos[0].GameState = 0;
            p.Info.ShenYuCard[2] = 2;
            // The jack is marked played, the count is reduced to 2 and the jack stands as the play
            // to beat, so seat 1 answers it.
            p.Info.MaxPlayCard = p.Info.ActivePlayCard = Play(CardType1.DAN_ZHANG, 11, new[] { p.CardPack.Cards[2].CardInfos[0] }, 3);
            p.Info.GameZT = 4;
            p.Info.FistPlay = p.Info.WhoPlay = 1;
        });
        var game = RunToEnd(new[] { "PDK", "PDK", "PDK" }, g => g.Test(path));
        foreach (var (seat, left) in game.GamePack.CardPack.Cards.Select((s, i) => (i, s.CardInfos.Count(c => c.GameState == 1))))
        {
            // Each seat's remaining count must equal the cards it still holds with GameState 1.
            Assert.Equal(left, game.GamePack.Info.ShenYuCard[seat]);
        }
    }

    [Fact]
    public void PdkBots_PlayAGameFromTheDealToZeroSumScores()
    {
        var game = RunToEnd(new[] { "PDK", "PDK", "PDK" }, g => g.Test());
        // The deal uses 48 cards across the three hands.
        Assert.Equal(48, game.GamePack.CardPack.Cards.Sum(s => s.CardInfos.Length));
        Assert.Equal(0, game.GamePack.Info.Score.Sum());
        Assert.InRange(game.GamePack.Info.OverPos, 1, 3);
    }

    [Fact]
    public void Train_WritesARowForEachIsmctsDecision()
    {
        // Deleting the folder first makes this game's rows the first file, game_00000.csv.
        if (Directory.Exists("training_data")) Directory.Delete("training_data", true);
        TrainingCollector.Enabled = true;
        try
        {
            RunToEnd(new[] { "ISMCTS", "ISMCTS", "ISMCTS" }, g => g.Test());
        }
        finally
        {
            // Enabled is static, so it is switched off again even on failure to keep other games
            // from writing rows.
            TrainingCollector.Enabled = false;
        }
        var rows = File.ReadAllLines("training_data/game_00000.csv");
        Assert.Equal("state,action,reward", rows[0]);
        Assert.True(rows.Length > 1);
        foreach (var row in rows.Skip(1))
        {
            // The state sits between the first pair of quotes and must hold exactly InputDim
            // comma-separated values.
            var state = row.Split('"')[1].Split(',');
            Assert.Equal(TrainingCollector.InputDim, state.Length);
            // After the state come an integer action and a reward with three decimals, 0 or 1 in
            // size, with an optional minus sign.
            Assert.Matches(@"^,\d+,-?[01]\.000$", row.Split('"')[2]);
        }
    }

    /// <summary>
    /// A leading seat with 9 cards against two 16-card hands, under GuanPai and BiYa.
    /// </summary>
    private static PdkBotView LeadView() => new PdkBotView
    {
        MyHand = Hand("3 4 5 6 7 8 10 10 K"),
        MyPos = 1,
        WhoPlay = 1,
        ShenYuCard = new byte[] { 9, 16, 16 },
        ZhaDans = new int[3],
        Rule = new PdkRule { GuanPai = true, BiYa = true },
        GameZT = 4,
    };

    private static PlayOutCardPdkF CheckedPlay(IPdkBot bot, PdkBotView view)
    {
        var play = bot.DecidePlay(view);
        Assert.NotEmpty(play.Ids);
        // Every chosen ID must be found in the hand; a missing one makes the two lengths differ.
        var cards = view.MyHand.Where(c => play.Ids.Contains(c.ID)).ToArray();
        Assert.Equal(play.Ids.Length, cards.Length);
        Assert.True(PdkCardAlgorithm.GetOutCard(cards, view.MyHand, view.Rule, out var outCard));
        Assert.Equal(outCard.Type, play.Type);
        return outCard;
    }

    [Theory]
    [InlineData("ISMCTS")]
    [InlineData("SOISMCTS")]
    [InlineData("PDK")]
    public void Bots_LeadAPlayTheRulesAccept(string kind)
    {
        CheckedPlay(Bot(kind), LeadView());
    }

    private static IPdkBot Bot(string kind) => kind switch
    {
        "ISMCTS" => new IsmctsBot(), "SOISMCTS" => new SOIsmctsBot(), "NEURAL" => new NeuralBot("model.onnx", 0f), _ => new PdkBot(),
    };

    [Theory]
    [InlineData("ISMCTS")]
    [InlineData("SOISMCTS")]
    [InlineData("PDK")]
    [InlineData("NEURAL")]
    public void Bots_AnswerAStraightWithAStraightTypedAsOne(string kind)
    {
        var view = LeadView();
        view.MyHand = Hand("4 5 6 7 8");
        view.MyPos = view.WhoPlay = 2;
        view.ShenYuCard = new byte[] { 11, 5, 16 };
        // Seat 1 led 3 to 7 of flower 2; the bot holds 4 to 8 and must answer with a straight.
        view.MaxPlayCard = Play(CardType1.SHUN_ZI, 3, Enumerable.Range(3, 5).Select(r => Card(r, 2)).ToArray(), 1);
        Assert.Equal(CardType1.SHUN_ZI, CheckedPlay(Bot(kind), view).Type);
    }

    [Theory]
    [InlineData("ISMCTS")]
    [InlineData("SOISMCTS")]
    public void Bots_PlayTheFirstStepOfALockTyped(string kind)
    {
        var view = LeadView();
        view.MyHand = Hand("2 2 2 2 A A");
        var play = Bot(kind).DecidePlay(view);
        // The lock's first step is the four 2s as a bomb, not the aces.
        Assert.Equal(CardType1.ZHADAN, play.Type);
        Assert.Equal(4, play.Ids.Length);
    }

    [Fact]
    public void NeuralBot_WithTheShippedModel_PlaysWhatLeavesTheFewestCards()
    {
        var play = CheckedPlay(new NeuralBot("model.onnx", 0f), LeadView());
        Assert.Equal(CardType1.SHUN_ZI, play.Type);
        // The six-card straight from 3 to 8, the longest the hand holds, leaves only 10, 10 and K.
        Assert.Equal(6, play.Ids.Length);
    }
}
