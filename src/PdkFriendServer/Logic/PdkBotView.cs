/*
 * Snapshot of one seat's view handed to bot decisions: its hand and seat, the play to beat,
 * remaining card counts and the rule set.
 */
using GameFix.PaoDeKuaiF;
using GameMessage.PaoDeKuaiF;

namespace PdkFriendServer.Logic;

public class PdkBotView
{
    public TCardInfoPdkF[] MyHand { get; set; }
    public PlayOutCardPdkF MaxPlayCard { get; set; }
    public int WhoPlay { get; set; }
    public int MyPos { get; set; }
    public byte[] ShenYuCard { get; set; }
    public int[] ZhaDans { get; set; }
    public PdkRule Rule { get; set; }
    public int GameZT { get; set; }
}
