namespace GameMessage.PaoDeKuaiF
{
    /// <summary>One card. ID is (Flower - 1) * 13 + Num; GameNum is its rank in play (ace 14, two 16).</summary>
    public struct TCardInfoPdkF : ICardInfo
    {
        public byte ID;
        public byte Flower;
        public byte Num;
        public byte GameNum;
        public byte GameOwer;
        public byte Score;
        /// <summary>1 in hand, 0 played.</summary>
        public byte GameState;

        byte ICardInfo.ID => ID;
        byte ICardInfo.GameNum => GameNum;

        public override string ToString() => $"id:{ID} rank:{GameNum} flower:{Flower}";
    }

    /// <summary>A play: the seat, its type, its rank and the ids of its cards.</summary>
    public struct PlayOutCardPdkF
    {
        public byte Pos;
        public byte GameNum;
        public CardType1 Type;
        public byte[] Ids;

        public override string ToString() =>
            $"pos:{Pos} type:{(byte)Type} rank:{GameNum} ids:[{(Ids == null ? "" : string.Join(",", Ids))}]";
    }

    /// <summary>The table state; a client sends one back as its packet.</summary>
    public class PdkLogicInfo
    {
        public byte WhoPlay;
        public byte GameZT;
        public byte PlayNum = 3;
        public byte OverPos;
        public byte HongTaoShiPos;
        public byte FistPlay;
        public byte BaoPos;
        public byte[] BaoZhuang;
        public byte[] PlayTuoGauan;
        public byte[] ShenYuCard;
        public int[] Score;
        public int[] ZhaDans;
        public PlayOutCardPdkF ActivePlayCard;
        public PlayOutCardPdkF MaxPlayCard;
    }

    /// <summary>One seat's cards.</summary>
    public class PdkSeatCards
    {
        public TCardInfoPdkF[] CardInfos;

        public void Init(int count)
        {
            CardInfos = new TCardInfoPdkF[count];
        }
    }

    /// <summary>Every seat's cards.</summary>
    public class PdkCardPack
    {
        public PdkSeatCards[] Cards;
    }

    /// <summary>The whole game: table state and cards, as saved, sent and restored.</summary>
    public class PdkGamePack
    {
        public PdkLogicInfo Info = new PdkLogicInfo();
        public PdkCardPack CardPack = new PdkCardPack();

        /// <summary>Sizes every per-seat array for playNum seats.</summary>
        public void Init(int playNum)
        {
            Info.BaoZhuang = new byte[playNum];
            Info.PlayTuoGauan = new byte[playNum];
            Info.ShenYuCard = new byte[playNum];
            Info.Score = new int[playNum];
            Info.ZhaDans = new int[playNum];
            CardPack.Cards = new PdkSeatCards[playNum];
            for (int i = 0; i < playNum; i++)
            {
                CardPack.Cards[i] = new PdkSeatCards();
            }
        }
    }
}
