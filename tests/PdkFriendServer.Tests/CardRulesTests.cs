/*
 * Tests the card rules through PdkCardAlgorithm, as the table uses them: what a selection is
 * (GetOutCard), whether a hand beats the play on the table (CheckHaveBigger), the listed answers
 * (GetTipCard, GetTipCardByBtn) and bombs in hand (IsHaveBomb). Hands are space-separated ranks;
 * the asserted ranks show J, Q, K, A and 2 as 11, 12, 13, 14 and 16.
 */
using GameFix.PaoDeKuaiF;
using GameMessage.PaoDeKuaiF;
using static PdkFriendServer.Tests.Cards;

namespace PdkFriendServer.Tests;

/// <summary>The card rules, through PdkCardAlgorithm as the table uses them.</summary>
public class CardRulesTests
{
    /// <summary>
    /// The play is joined to the rest before Pick takes it back out, so its cards belong to the
    /// hand; an empty rest means the play empties the hand, which the short triples and planes
    /// below need.
    /// </summary>
    private static bool Classify(string play, string rest, PdkRule rule, out PlayOutCardPdkF outCard)
    {
        var hand = Hand(play + " " + rest);
        return PdkCardAlgorithm.GetOutCard(Pick(hand, play), hand, rule, out outCard);
    }

    /// <summary>
    /// K and 2 stay in hand, so no play here empties it, and SiDai3 lets the four-with-three row
    /// through. The rank is the triple's rank or a run's lowest: 9 9 9 10 10 10 with four others is
    /// a plane of rank 9.
    /// </summary>
    [Theory]
    [InlineData("5", CardType1.DAN_ZHANG, 5)]
    [InlineData("9 9", CardType1.DUI_ZI, 9)]
    [InlineData("3 3 8 8 8", CardType1.SAN_DAI_ER, 8)]
    [InlineData("3 4 5 6 7 8", CardType1.SHUN_ZI, 3)]
    [InlineData("5 5 6 6 7 7", CardType1.LIANDUI, 5)]
    [InlineData("9 9 9 10 10 10 3 4 5 6", CardType1.FEIJI, 9)]
    [InlineData("J J J J", CardType1.ZHADAN, 11)]
    [InlineData("3 4 5 7 7 7 7", CardType1.SIDAI_3, 7)]
    public void GetOutCard_ClassifiesEachPlayWithCardsLeft(string play, CardType1 type, int rank)
    {
        Assert.True(Classify(play, "K 2", new PdkRule { SiDai3 = true }, out var outCard));
        Assert.Equal(type, outCard.Type);
        Assert.Equal(rank, outCard.GameNum);
        // Kickers count too: every card of the play must be in Ids.
        Assert.Equal(play.Split(' ').Length, outCard.Ids.Length);
    }

    /// <summary>
    /// A triple with fewer than two others, or a plane with fewer than two a triple (one card here
    /// against four), passes only when nothing is left in hand.
    /// </summary>
    [Theory]
    [InlineData("8 8 8", "", CardType1.SAN_DAI_ER)]
    [InlineData("8 8 8 3", "", CardType1.SAN_DAI_ER)]
    [InlineData("5 5 5 6 6 6 3", "", CardType1.FEIJI)]
    [InlineData("8 8 8", "K", null)]
    [InlineData("8 8 8 3", "K", null)]
    [InlineData("5 5 5 6 6 6 3", "K", null)]
    public void GetOutCard_ShortTriplesAndPlanesOnlyEndTheHand(string play, string rest, CardType1? type)
    {
        Assert.Equal(type != null, Classify(play, rest, new PdkRule(), out var outCard));
        if (type != null) Assert.Equal(type, outCard.Type);
    }

    [Fact]
    public void GetOutCard_FourWithOthersOnlyUnderItsRule()
    {
        // Four with two others is refused under SiDai3 alone and is SIDAI_2 under SiDai2; with
        // three others it is refused again while only SiDai2 is on.
        Assert.False(Classify("9 9 9 9 3 4", "K", new PdkRule { SiDai3 = true }, out _));
        Assert.True(Classify("9 9 9 9 3 4", "K", new PdkRule { SiDai2 = true }, out var two));
        Assert.Equal(CardType1.SIDAI_2, two.Type);
        Assert.Equal(9, two.GameNum);
        Assert.False(Classify("9 9 9 9 3 4 5", "K", new PdkRule { SiDai2 = true }, out _));
    }

    [Fact]
    public void GetOutCard_ThreeAcesAreABombOnlyWithTheRule()
    {
        // With K left in hand, three aces make no play at all unless AAAIsZhaDan is set.
        Assert.False(Classify("A A A", "K", new PdkRule(), out _));
        Assert.True(Classify("A A A", "K", new PdkRule { AAAIsZhaDan = true }, out var bomb));
        Assert.Equal(CardType1.ZHADAN, bomb.Type);
    }

    /// <summary>
    /// Each row breaks a shape: a gap in a straight, a straight reaching the two, a stray card
    /// beside pairs, four with a pair under the default rule, or triples of 9 and J that are not
    /// consecutive.
    /// </summary>
    [Theory]
    [InlineData("3 4")]
    [InlineData("3 4 5 6 8")]
    [InlineData("J Q K A 2")]
    [InlineData("3 3 4 4 5")]
    [InlineData("5 5 6 6 8 8")]
    [InlineData("3 3 8 8 8 8")]
    [InlineData("9 9 9 J J J 3 4 5 6")]
    public void GetOutCard_RefusesMixedCards(string play)
    {
        Assert.False(Classify(play, "K", new PdkRule(), out _));
    }

    [Fact]
    public void CheckHaveBigger_PerType()
    {
        Assert.True(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.DAN_ZHANG, 8, Hand("8")), Hand("4 9"), null));
        // An equal rank does not beat: a nine cannot answer a nine.
        Assert.False(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.DAN_ZHANG, 9, Hand("9")), Hand("4 9"), null));
        // A triple of kings is split to beat a pair of queens.
        Assert.True(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.DUI_ZI, 12, Hand("Q Q")), Hand("K K K 5"), null));
        Assert.False(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.DUI_ZI, 13, Hand("K K")), Hand("Q Q 5"), null));
        Assert.True(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.SAN_DAI_ER, 9, Hand("9 9 9 3 4")), Hand("10 10 10 4 5"), null));
        Assert.False(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.SAN_DAI_ER, 10, Hand("10 10 10 3 4")), Hand("9 9 9 4 5"), null));
        Assert.True(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.SHUN_ZI, 3, Hand("3 4 5 6 7")), Hand("4 5 6 7 8 9"), null));
        // A straight must match the table's length and start above its lowest rank: against 5 to 9
        // the hand needs 6 to 10, and a five-card run cannot answer six cards.
        Assert.False(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.SHUN_ZI, 5, Hand("5 6 7 8 9")), Hand("4 5 6 7 8 9"), null));
        Assert.False(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.SHUN_ZI, 3, Hand("3 4 5 6 7 8")), Hand("8 9 10 J Q"), null));
        Assert.True(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.LIANDUI, 5, Hand("5 5 6 6")), Hand("6 6 7 7 9"), null));
        // Three pairs from 5 need three consecutive pairs from 6 up; 6 6 7 7 9 9 has a gap.
        Assert.False(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.LIANDUI, 5, Hand("5 5 6 6 7 7")), Hand("6 6 7 7 9 9"), null));
        Assert.True(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.ZHADAN, 11, Hand("J J J J")), Hand("Q Q Q Q 3"), null));
        Assert.False(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.ZHADAN, 13, Hand("K K K K")), Hand("Q Q Q Q 3"), null));
        // A bomb beats even a pair of twos; the last argument decides whether three aces count as
        // a bomb, and as one they beat a bomb of kings.
        Assert.True(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.DUI_ZI, 16, Hand("2 2")), Hand("3 3 3 3"), null));
        Assert.True(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.DUI_ZI, 16, Hand("2 2")), Hand("A A A"), null, true));
        Assert.False(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.DUI_ZI, 16, Hand("2 2")), Hand("A A A"), null, false));
        Assert.True(PdkCardAlgorithm.CheckHaveBigger(Play(CardType1.ZHADAN, 13, Hand("K K K K")), Hand("A A A 5"), null, true));
    }

    [Fact]
    public void CheckHaveBigger_ReadsThePlaneLengthFromTheHandThatPlayedIt()
    {
        // A bare plane of two triples that ended its hand: six ids, so only the hand tells its length.
        var planeHand = Hand("9 9 9 10 10 10");
        var plane = Play(CardType1.FEIJI, 9, planeHand);
        // The third argument is the hand that played the plane, read as two triples; one triple,
        // or 8 and J, cannot answer, while J and Q can.
        Assert.False(PdkCardAlgorithm.CheckHaveBigger(plane, Hand("K K K 5"), planeHand));
        Assert.True(PdkCardAlgorithm.CheckHaveBigger(plane, Hand("J J J Q Q Q"), planeHand));
        Assert.False(PdkCardAlgorithm.CheckHaveBigger(plane, Hand("8 8 8 J J J"), planeHand));
    }

    [Fact]
    public void GetTipCard_ListsSameLengthRunsAndBombs()
    {
        var straights = PdkCardAlgorithm.GetTipCard(Play(CardType1.SHUN_ZI, 4, Hand("4 5 6 7 8")), Hand("3 4 5 6 7 8 9 10"), null);
        // Answers are listed from the highest start down; 3 to 7 is left out because it does not
        // start above 4.
        Assert.Equal(new[] { new[] { 6, 7, 8, 9, 10 }, new[] { 5, 6, 7, 8, 9 } }, straights.Select(Ranks));

        var pairs = PdkCardAlgorithm.GetTipCard(Play(CardType1.LIANDUI, 3, Hand("3 3 4 4")), Hand("5 5 6 6 7 7 9 9"), null);
        Assert.Equal(new[] { new[] { 6, 6, 7, 7 }, new[] { 5, 5, 6, 6 } }, pairs.Select(Ranks));

        var withBombs = PdkCardAlgorithm.GetTipCard(Play(CardType1.DUI_ZI, 10, Hand("10 10")), Hand("J J 4 4 4 4 3 3 3 3"), null);
        // Bombs come after the answers of the table's type, in the order they sit in the hand.
        Assert.Equal(new[] { new[] { 11, 11 }, new[] { 4, 4, 4, 4 }, new[] { 3, 3, 3, 3 } }, withBombs.Select(Ranks));
        Assert.Single(PdkCardAlgorithm.GetTipCard(Play(CardType1.DUI_ZI, 10, Hand("10 10")), Hand("J J 4 4 4 4"), null, false, true));

        // Against a bomb only a higher bomb answers: nines beat fives, fours do not, and nines
        // cannot beat tens.
        var bombs = PdkCardAlgorithm.GetTipCard(Play(CardType1.ZHADAN, 5, Hand("5 5 5 5")), Hand("9 9 9 9 6 4 4 4 4"), null);
        Assert.Equal(new[] { new[] { 9, 9, 9, 9 } }, bombs.Select(Ranks));
        Assert.Empty(PdkCardAlgorithm.GetTipCard(Play(CardType1.ZHADAN, 10, Hand("10 10 10 10")), Hand("9 9 9 9 6"), null));
    }

    [Fact]
    public void GetTipCardByBtn_TriesWholeRanksFirstThenSplitsInOrder()
    {
        // Ranks held once answer a single first, lowest first, so 6 and K are listed while the
        // pair of nines stays whole.
        var singles = PdkCardAlgorithm.GetTipCardByBtn(Play(CardType1.DAN_ZHANG, 5, Hand("5")), Hand("K 9 9 6"), null);
        Assert.Equal(new[] { new[] { 6 }, new[] { 13 } }, singles.Select(Ranks));
        // With no lone card above 7, the pair of nines is split, each nine its own answer.
        var split = PdkCardAlgorithm.GetTipCardByBtn(Play(CardType1.DAN_ZHANG, 7, Hand("7")), Hand("9 9 6"), null);
        Assert.Equal(new[] { new[] { 9 }, new[] { 9 } }, split.Select(Ranks));

        // A rank held exactly twice answers a pair first; only when 9 9 is too low is the triple
        // of queens split.
        var pairs = PdkCardAlgorithm.GetTipCardByBtn(Play(CardType1.DUI_ZI, 8, Hand("8 8")), Hand("Q Q Q 9 9"), null);
        Assert.Equal(new[] { new[] { 9, 9 } }, pairs.Select(Ranks));
        var splitPair = PdkCardAlgorithm.GetTipCardByBtn(Play(CardType1.DUI_ZI, 10, Hand("10 10")), Hand("Q Q Q 9 9"), null);
        Assert.Equal(new[] { new[] { 12, 12 } }, splitPair.Select(Ranks));

        // Only a bomb beats a single two, so both bombs are listed in hand order and the lone 3 is
        // not.
        var bombs = PdkCardAlgorithm.GetTipCardByBtn(Play(CardType1.DAN_ZHANG, 16, Hand("2")), Hand("5 5 5 5 4 4 4 4 3"), null);
        Assert.Equal(new[] { new[] { 5, 5, 5, 5 }, new[] { 4, 4, 4, 4 } }, bombs.Select(Ranks));
    }

    [Fact]
    public void IsHaveBomb_CountsFourOfARankAndThreeAcesUnderTheRule()
    {
        Assert.True(PdkCardAlgorithm.IsHaveBomb(Hand("4 4 4 4 5"), false));
        // Three threes never count; three aces count only when the second argument is true.
        Assert.False(PdkCardAlgorithm.IsHaveBomb(Hand("3 3 3 5"), true));
        Assert.True(PdkCardAlgorithm.IsHaveBomb(Hand("A A A 5"), true));
        Assert.False(PdkCardAlgorithm.IsHaveBomb(Hand("A A A 5"), false));
    }
}
