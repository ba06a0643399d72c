// Stand-in for the game server framework's object model: the desk's room settings and the card
// tool the deal uses.
namespace ObjectModel
{
    public class DeskInfo
    {
        public RoomRule rule = new RoomRule();
        public int roomNum;
    }

    public class RoomRule
    {
        public RuleEx RuleEx = new RuleEx();
    }

    public class RuleEx
    {
        /// <summary>Seconds a waited-on seat has before it is deposited.</summary>
        public int AutoDeposit;
        public bool DepositAutoDissolve;
        /// <summary>Points the first deposited seat pays each other seat when DepositAutoDissolve is on.</summary>
        public int OutLinePenaltyPoint;
    }
}

namespace ObjectModel.Tool
{
    public static class PukeTool
    {
        /// <summary>Card id 1..52 is (flower - 1) * 13 + num: flower 1..4, num 1 (ace) .. 13.</summary>
        public static void ConvertCard(int id, out int flower, out int num)
        {
            flower = (id - 1) / 13 + 1;
            num = (id - 1) % 13 + 1;
        }

        /// <summary>Fisher-Yates shuffle with the given Random.</summary>
        public static void ShuffleArray<T>(ref T[] cards, Random rng)
        {
            for (int i = cards.Length - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (cards[i], cards[j]) = (cards[j], cards[i]);
            }
        }
    }
}
