using GameFix.PaoDeKuaiF;
using GameMessage.PaoDeKuaiF;
using PdkFriendServer.Logic;
using static PdkFriendServer.Tests.Cards;

namespace PdkFriendServer.Tests;

/// <summary>The rule text and the helpers the bots search with.</summary>
public class LibraryTests
{
    [Fact]
    public void PdkRule_ToString_ListsTheOptionsAndWhetherBeatingIsForced()
    {
        Assert.Equal("经典玩法, 四带三, 不必压, ", new PdkRule { JingDianWanFa = true, SiDai3 = true, TuoGuanNum = 3 }.ToString());
        Assert.Equal("15张玩法, 每局黑桃3先出, 红桃10扎鸟, 包庄, 必压, 首局黑桃三首次必出 ",
            new PdkRule { Zhang15 = true, MeiJu3 = true, HongTao10ZhaNiao = true, BaoZhuang = true, BiYa = true, HeiTao3BiChu = true }.ToString());
    }

    [Fact]
    public void HandOptimizer_CountsTheFewestPlays()
    {
        var hand = Hand("3 4 5 6 7 9 9 9 J J");
        Assert.Equal(2, HandOptimizer.MinPlays(hand));
        Assert.Equal(5, HandOptimizer.MinPlays(Hand("3 5 7 9 J")));
        Assert.Equal(1, HandOptimizer.MinPlays(Hand("8 8 8 8 3 4")));
        var analysis = HandOptimizer.Analyze(hand);
        Assert.Equal(2, analysis.MinPlays);
        Assert.Equal(0.8, analysis.EfficiencyScore, 3);
        var straight = Play(CardType1.SHUN_ZI, 3, hand.Where(c => c.GameNum <= 7).ToArray());
        Assert.Equal(0.5, HandOptimizer.PlayEfficiency(hand, straight), 3);
    }

    [Fact]
    public void LockDetector_FindsASequenceNobodyCanBeat()
    {
        var tracker = new CardTracker();
        var locked = LockDetector.FindLockSequence(Hand("2 2 2 2 A"), tracker, 1);
        Assert.NotNull(locked);
        Assert.Equal(new[] { 4, 1 }, locked.Select(p => p.Ids.Length));
        Assert.Null(LockDetector.FindLockSequence(Hand("A 5"), tracker, 1));
    }

    /// <summary>A tracker that has seen every card of ranks 4 to 12 played.</summary>
    private static CardTracker TrackerAfterRanksFourToQueen(PdkBotView view)
    {
        var tracker = new CardTracker();
        for (int rank = 4; rank <= 12; rank++)
        {
            view.MaxPlayCard = Play(CardType1.ZHADAN, rank, Enumerable.Range(1, 4).Select(f => Card(rank, f)).ToArray(), 2);
            tracker.Update(view);
        }
        view.MaxPlayCard = default;
        return tracker;
    }

    [Fact]
    public void CardTracker_CountsWhatIsSeenAndWhatIsLeft()
    {
        var view = new PdkBotView { MyHand = Hand("3 3 K"), MyPos = 1, ShenYuCard = new byte[] { 3, 3, 3 } };
        var tracker = TrackerAfterRanksFourToQueen(view);
        Assert.Equal(48 - 3 - 36, tracker.UnknownCount(view.MyHand));
        Assert.Equal(2, tracker.RemainingCount(3, view.MyHand));
        Assert.Equal(0, tracker.RemainingCount(9, view.MyHand));
        Assert.Equal(2, tracker.BombsOutside(view.MyHand));
        Assert.False(tracker.IsAbsolutelyHighest(view.MyHand, 12, 2, CardType1.Double));
        Assert.True(tracker.IsAbsolutelyHighest(view.MyHand, 16, 1, CardType1.Single));
        Assert.False(tracker.CanAnyoneBeat(view.MyHand, Play(CardType1.Bomb, 16, Hand("2 2 2 2"))));
        Assert.True(tracker.CanAnyoneBeat(view.MyHand, Play(CardType1.Single, 13, Hand("K"))));
    }

    [Fact]
    public void EndgameSolver_LeadsTheCardNobodyBeatsBeforeTheLastOne()
    {
        var view = new PdkBotView
        {
            MyHand = Hand("2 3"), MyPos = 3, ShenYuCard = new byte[] { 1, 1, 2 }, Rule = new PdkRule(),
        };
        var tracker = TrackerAfterRanksFourToQueen(view);
        var play = EndgameSolver.Solve(view.MyHand, view, tracker, new Random(7));
        Assert.NotNull(play);
        Assert.Equal(16, play.Value.GameNum);
    }
}
