namespace GameMessage
{
    /// <summary>
    /// The one play-type enum. The server, the client and each bot name the same values
    /// differently; names on one line share a value, so every side compares equal.
    /// </summary>
    public enum CardType1 : byte
    {
        CrfPdk = 0, Pass = 0, PassCard = 0, AAA_NULL = 0, kCardTypeNull = 0,
        DAN_ZHANG = 1, TeshuPdk = 1, OneCard = 1, Single = 1, AAA_Single = 1, kCardTypeOneCard = 1, TYPE_SINGLE = 1, Ordinary = 1,
        DUI_ZI = 2, TwoCard = 2, Double = 2, Dui = 2, AAA_Pair = 2, kCardTypeOneCouple = 2,
        SAN_DAI_ER = 3, Sandai = 3, Sandaiyi = 3, ThreeWithTwo = 3, ThreeAndOne = 3, AAA_ThreeY2 = 3, kCardType3DaiDuiZi = 3,
        SHUN_ZI = 4, Shunzi = 4, CountinuousOne = 4, Seq = 4, AAA_ShunZi = 4, kCardTypeContinuousCard = 4,
        LIANDUI = 5, Liandui = 5, CountinuousTwo = 5, AAA_TwoShun = 5, kCardTypeFlying2 = 5,
        FEIJI = 6, FeijiDaiDui = 6, CountinuousPlaneWithTwo = 6,
        ZHADAN = 7, Zhadan = 7, ZhaDan = 7, Bomb = 7, AAA_Quad = 7, kCardTypeZhaDan4 = 7,
        SIDAI_2 = 8, SidaiErdui = 8, FourWithTwo = 8, AAA_QuadPair = 8, kCardTypeTwoStick = 8,
        SIDAI_3 = 9, SidaiSandui = 9, FourWithThree = 9, AAA_QuadTriple = 9, kCardType4DaiDuiZi = 9,
        // Used by the bots only.
        ThreeSame = 10, ThreeAndNone = 10, AAA_Three = 10, kCardTypeThreeStick = 10,
        Plane = 11,
    }

    /// <summary>A card's GameState: 0 once played (1 is in hand).</summary>
    public enum Cardstatus
    {
        normal = 0,
    }

    /// <summary>What the generic card helpers read of a card.</summary>
    public interface ICardInfo
    {
        byte ID { get; }
        byte GameNum { get; }
    }
}
