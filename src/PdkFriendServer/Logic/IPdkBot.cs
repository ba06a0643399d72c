using GameMessage.PaoDeKuaiF;

namespace PdkFriendServer.Logic;

/// <summary>机器人决策接口：根据只读快照决定「出牌」或「包庄」。</summary>
public interface IPdkBot
{
    /// <summary>决定本步出什么牌。</summary>
    PlayOutCardPdkF DecidePlay(PdkBotView view);

    /// <summary>决定是否包庄。</summary>
    bool DecideBaoZhuang(PdkBotView view);
}
