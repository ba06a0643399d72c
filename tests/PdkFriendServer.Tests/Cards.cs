using GameMessage.PaoDeKuaiF;

// The local console game shares the console and the working folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdkFriendServer.Tests;

/// <summary>Builds cards the way the server deals them.</summary>
internal static class Cards
{
    /// <summary>Ranks such as "3 3 8 K A 2", each rank's suits in turn from spade, sorted high to low as dealt.</summary>
    public static TCardInfoPdkF[] Hand(string ranks)
    {
        var next = new Dictionary<int, int>();
        return ranks.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(r => Rank(r))
            .Select(rank => Card(rank, next[rank] = next.GetValueOrDefault(rank) + 1))
            .OrderByDescending(c => c.GameNum * 10 - c.Flower)
            .ToArray();
    }

    public static TCardInfoPdkF Card(int gameNum, int flower)
    {
        int num = gameNum == 14 ? 1 : gameNum == 16 ? 2 : gameNum;
        return new TCardInfoPdkF
        {
            ID = (byte)((flower - 1) * 13 + num), Flower = (byte)flower, Num = (byte)num,
            GameNum = (byte)gameNum, GameState = 1,
        };
    }

    public static PlayOutCardPdkF Play(CardType1 type, int gameNum, TCardInfoPdkF[] cards, int pos = 0) => new PlayOutCardPdkF
    {
        Pos = (byte)pos, Type = type, GameNum = (byte)gameNum, Ids = cards.Select(c => c.ID).ToArray(),
    };

    /// <summary>Cards of the given ranks taken from a hand, in the hand's order.</summary>
    public static TCardInfoPdkF[] Pick(TCardInfoPdkF[] hand, string ranks)
    {
        var wanted = Ranks(Hand(ranks)).ToList();
        return hand.Where(c => wanted.Remove(c.GameNum)).ToArray();
    }

    public static int[] Ranks(IEnumerable<TCardInfoPdkF> cards) => cards.Select(c => (int)c.GameNum).ToArray();

    private static int Rank(string r) => r switch { "J" => 11, "Q" => 12, "K" => 13, "A" => 14, "2" => 16, _ => int.Parse(r) };
}
