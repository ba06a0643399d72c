// Does the game server's part for one desk, and no more: the game server is not part of this
// repository, so this program stands in for it. It builds a desk from a room rule string, creates
// the PdkGameDo plug-in, passes the clients' packets and ticks the timer, then prints what the
// plug-in sent, scored and saved.
using GameData;
using GameMessage.PaoDeKuaiF;
using PdkFriendServer.GlobalManager;
using Server;
using Server.Core;
using Server.Data;
using Server.Pack;

// 000111111111: classic 16 cards, spade 3 first, four-with-three, remaining counts, heart-10 bird,
// bidding, three aces, next-seat-single rule, three players, bomb score, 1-minute deposit, spade 3
// must lead.
var players = new[]
{
    new PlayerDataAsyc { ClientVer = 47 },
    new PlayerDataAsyc { ClientVer = 46 },
    new PlayerDataAsyc { isRobot = true },
};
var desk = new Desk("000111111111", players);
var game = new PdkGameDo(desk);
game.StartWar();
while (!game.SentPacks.ContainsKey(0))
{
    game.OnTime(1000);
}

PdkGamePack binaryDeal = MessagePackHelper.Deserialize<PdkGamePack>(game.SentPacks[0][0]);
PdkGamePack jsonDeal = JsonPack.GetData<PdkGamePack>(System.Text.Encoding.UTF8.GetString(game.SentPacks[1][0]));
PrintHands("seat 1 (ClientVer 47, MessagePack)", binaryDeal, 0);
PrintHands("seat 2 (ClientVer 46, JSON)", jsonDeal, 1);

// One bid packet from each client: seat 1 in MessagePack, seat 2 in JSON; both answer 2 (no bid).
game.DoZyxPack(new GamePack { IsBinary = true, Data = MessagePackHelper.Serialize(new PdkLogicInfo { WhoPlay = 1, BaoZhuang = new byte[] { 2, 0, 0 } }) });
game.DoZyxPack(new GamePack { JsonData = JsonPack.GetJson(new PdkLogicInfo { WhoPlay = 2, BaoZhuang = new byte[] { 0, 2, 0 } }) });

foreach (var player in players)
{
    player.SetDeposit(true);
}
int ticks = 0;
while (game.isFighting)
{
    game.OnTime(1000);
    ticks++;
}

PdkGamePack end = MessagePackHelper.Deserialize<PdkGamePack>(game.SavedData);
Console.WriteLine($"== game over after {ticks} ticks: winner seat {end.Info.OverPos}, bidder seat {end.Info.BaoPos}, cards left {string.Join(",", end.Info.ShenYuCard)}");
for (int seat = 0; seat < desk.Count; seat++)
{
    Console.WriteLine($"SetPlayer seat {seat + 1} score: {game.PlayerValues[(seat, 8)]}");
}
Console.WriteLine($"games played on the desk: {desk.GetDeskInt(8)}");

int sent = game.SentPacks[0].Count;
game.Reconnect(0);
Console.WriteLine($"== reconnect seat 1: {game.SentPacks[0].Count - sent} pack sent");

var restored = new PdkGameDo(desk);
restored.LoadMem(game.SavedData, false);
restored.LoadMemSuccess();
restored.Reconnect(1);
PdkGamePack again = JsonPack.GetData<PdkGamePack>(System.Text.Encoding.UTF8.GetString(restored.SentPacks[1][0]));
Console.WriteLine($"== restored from SaveData: phase {again.Info.GameZT}, winner seat {again.Info.OverPos}, scores {string.Join(",", again.Info.Score)}");

static void PrintHands(string who, PdkGamePack pack, int own)
{
    Console.WriteLine($"== {who} was sent, phase {pack.Info.GameZT}, first player seat {pack.Info.FistPlay}:");
    for (int seat = 0; seat < pack.CardPack.Cards.Length; seat++)
    {
        var shown = pack.CardPack.Cards[seat].CardInfos.Where(c => c.ID != 0).ToList();
        Console.WriteLine(seat == own
            ? $"  own hand: {string.Join(" | ", shown)}"
            : $"  seat {seat + 1}: {shown.Count} cards shown of {pack.Info.ShenYuCard[seat]}");
    }
}
