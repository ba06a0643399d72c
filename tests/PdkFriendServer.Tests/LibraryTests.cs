/*
 * Checks the helpers the bots search with, each on hands built by Cards.Hand with no game running:
 * PdkRule's option text, HandOptimizer's count of the fewest plays, LockDetector's unbeatable
 * sequence, CardTracker's record of seen and unseen cards, and EndgameSolver's choice.
 * TrackerAfterRanksFourToQueen feeds a tracker a four-card play of each rank from 4 to 12 through
 * a PdkBotView, leaving few unknown cards, so counts and highest-card checks have exact answers.
 */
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
        // The text is compared exactly, separators and trailing space included.
        Assert.Equal("经典玩法, 四带三, 不必压, ", new PdkRule { JingDianWanFa = true, SiDai3 = true, TuoGuanNum = 3 }.ToString());
        Assert.Equal("15张玩法, 每局黑桃3先出, 红桃10扎鸟, 包庄, 必压, 首局黑桃三首次必出 ",
            new PdkRule { Zhang15 = true, MeiJu3 = true, HongTao10ZhaNiao = true, BaoZhuang = true, BiYa = true, HeiTao3BiChu = true }.ToString());
    }

    [Fact]
    public void HandOptimizer_CountsTheFewestPlays()
    {
        var hand = Hand("3 4 5 6 7 9 9 9 J J");
        // The straight, then the three 9s carrying the pair of jacks, make 2 plays even though
        // Analyze lists three groups.
        Assert.Equal(2, HandOptimizer.MinPlays(hand));
        Assert.Equal(5, HandOptimizer.MinPlays(Hand("3 5 7 9 J")));
        // The four 8s carry both kickers in a single play.
        Assert.Equal(1, HandOptimizer.MinPlays(Hand("8 8 8 8 3 4")));
        var analysis = HandOptimizer.Analyze(hand);
        Assert.Equal(2, analysis.MinPlays);
        Assert.Equal(0.8, analysis.EfficiencyScore, 3);
        Assert.Equal(new[] { "顺子5张3", "三张9", "对子J" }, analysis.OptimalGroups);
        Assert.Equal(new[] { "连对3对3", "单张9" }, HandOptimizer.Analyze(Hand("3 3 4 4 5 5 9")).OptimalGroups);
        var straight = Play(CardType1.SHUN_ZI, 3, hand.Where(c => c.GameNum <= 7).ToArray());
        Assert.Equal(0.5, HandOptimizer.PlayEfficiency(hand, straight), 3);
    }

    [Fact]
    public void LockDetector_FindsASequenceNobodyCanBeat()
    {
        var tracker = new CardTracker();
        var locked = LockDetector.FindLockSequence(Hand("2 2 2 2 A"), tracker, 1);
        Assert.NotNull(locked);
        // Two plays: the four 2s first, then the single ace.
        Assert.Equal(new[] { 4, 1 }, locked.Select(p => p.Ids.Length));
        // A fresh tracker knows no card is gone, so an ace and a 5 cannot be made unbeatable.
        Assert.Null(LockDetector.FindLockSequence(Hand("A 5"), tracker, 1));
    }

    /// <summary>A tracker that has seen every card of ranks 4 to 12 played.</summary>
    private static CardTracker TrackerAfterRanksFourToQueen(PdkBotView view)
    {
        var tracker = new CardTracker();
        for (int rank = 4; rank <= 12; rank++)
        {
            // Four cards of one rank, flowers 1 to 4, reported as seat 2's play.
            view.MaxPlayCard = Play(CardType1.ZHADAN, rank, Enumerable.Range(1, 4).Select(f => Card(rank, f)).ToArray(), 2);
            tracker.Update(view);
        }
        // MaxPlayCard is cleared so callers start from a view with no play on the table.
        view.MaxPlayCard = default;
        return tracker;
    }

    [Fact]
    public void CardTracker_CountsWhatIsSeenAndWhatIsLeft()
    {
        var view = new PdkBotView { MyHand = Hand("3 3 K"), MyPos = 1, ShenYuCard = new byte[] { 3, 3, 3 } };
        var tracker = TrackerAfterRanksFourToQueen(view);
        // Of the 48 cards, the caller's 3 and the 36 seen are excluded, leaving 9 unknown.
        Assert.Equal(48 - 3 - 36, tracker.UnknownCount(view.MyHand));
        Assert.Equal(tracker.UnknownCount(view.MyHand), tracker.GetUnknownPool(view.MyHand).Count);
        Assert.Equal(2, tracker.RemainingCount(3, view.MyHand));
        // Remaining counts leave out the seen cards and the caller's own hand: all four 9s were
        // seen, so 0 remain.
        Assert.Equal(0, tracker.RemainingCount(9, view.MyHand));
        Assert.Equal(1, tracker.RemainingCount(16, view.MyHand));
        Assert.Equal(0, tracker.BombsOutside(view.MyHand));
        Assert.False(tracker.IsAbsolutelyHighest(view.MyHand, 12, 2, CardType1.DUI_ZI));
        Assert.True(tracker.IsAbsolutelyHighest(view.MyHand, 16, 1, CardType1.DAN_ZHANG));
        Assert.False(tracker.CanAnyoneBeat(view.MyHand, Play(CardType1.ZHADAN, 16, Hand("2 2 2 2"))));
        Assert.True(tracker.CanAnyoneBeat(view.MyHand, Play(CardType1.DAN_ZHANG, 13, Hand("K"))));

        // Seat 2 passed on a pair of 3s: it may hold higher cards, but no higher pair.
        view.MaxPlayCard = Play(CardType1.DUI_ZI, 3, new[] { Card(3, 3), Card(3, 4) }, 1);
        tracker.Update(view);
        tracker.Update(view);
        view.ShenYuCard = new byte[] { 3, 2, 3 };
        // A seeded Random makes the sample repeatable; seat 2 now has 2 cards.
        var seat2 = tracker.SampleOpponentHands(view.MyHand, view, new Random(1))[0];
        // The two sampled cards are of different ranks above 3, so no pair higher than the passed
        // 3s.
        Assert.Equal(2, seat2.Select(c => c.GameNum).Distinct().Count(r => r > 3));
    }

    [Fact]
    public void CardTracker_BeatsARunUpToTheAceAndAMainRankWithKickers()
    {
        // A new tracker has seen nothing, so only the caller's own hand limits what others may
        // hold.
        var tracker = new CardTracker();
        // Only K K A A beats J J Q Q when the queens are held; only K K K A A A beats a J-Q plane when all four are.
        var pairs = Hand("J J Q Q Q");
        Assert.False(tracker.IsAbsolutelyHighest(pairs, 11, 4, CardType1.LIANDUI));
        Assert.True(tracker.CanAnyoneBeat(pairs, Play(CardType1.LIANDUI, 11, Pick(pairs, "J J Q Q"))));
        var plane = Hand("J J J Q Q Q Q");
        Assert.False(tracker.IsAbsolutelyHighest(plane, 11, 6, CardType1.FEIJI));
        Assert.True(tracker.CanAnyoneBeat(plane, Play(CardType1.Plane, 11, Pick(plane, "J J J Q Q Q"))));

        var withKickers = Hand("9 9 9 9 3 4");
        Assert.True(tracker.CanAnyoneBeat(withKickers, Play(CardType1.SAN_DAI_ER, 9, Pick(withKickers, "9 9 9 3 4"))));
        // Plays that carry kickers can still be beaten by someone.
        Assert.True(tracker.CanAnyoneBeat(withKickers, Play(CardType1.SIDAI_2, 9, withKickers)));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    public void EndgameSolver_LeadsTheCardNobodyBeatsBeforeTheLastOne(int seat)
    {
        var shenYu = new byte[] { 1, 1, 1 };
        // The solver's seat holds 2 cards (a 2 and a 3) and every other seat holds 1.
        shenYu[seat - 1] = 2;
        var view = new PdkBotView { MyHand = Hand("2 3"), MyPos = seat, ShenYuCard = shenYu, Rule = new PdkRule() };
        var tracker = TrackerAfterRanksFourToQueen(view);
        var play = EndgameSolver.Solve(view.MyHand, view, tracker, new Random(7));
        Assert.NotNull(play);
        // It leads the 2 (rank 16), which nobody beats, keeping the 3 for last.
        Assert.Equal(16, play.Value.GameNum);
        Assert.Equal(CardType1.DAN_ZHANG, play.Value.Type);
    }
}
