/*
 * Connects the desk framework's game hooks to the PdkGameMain card logic. Incoming client packets
 * are decoded as binary MessagePack or JSON, checked by Main, and merged into Main.GamePack
 * according to the game phase; then Main.GameDo advances the game. Outgoing state goes through
 * SendGamePack and Reconnect. Each serializes the whole GamePack and then, for every human player,
 * passes it through ClearOtherCard, which resets other seats' cards before sending. Clients with
 * ClientVer above 46 get MessagePack and older ones get UTF-8 JSON. LoadMem rebuilds GamePack from
 * saved bytes, and OnTime forwards every fifth tick to Main.DoTime.
 */
using System;
using System.Text;
using GameData;
using GameMessage.PaoDeKuaiF;
using JalvaDor.Debug;
using PdkFriendServer.Logic;
using Server.Core;
using Server.Data;

namespace PdkFriendServer.GlobalManager
{
    public class PdkGameDo : Server.GameDo
    {
        /// <summary>
        /// Game logic that owns GamePack; it is built with a reference back to this object.
        /// </summary>
        PdkGameMain Main;
        /// <summary>
        /// Tick counter that throttles OnTime; StartWar resets it.
        /// </summary>
        int timeNum;

        public Server.Desk desk = null;

        public PdkGameDo(Server.Desk desk) : base(desk)
        {
            Main = new PdkGameMain(this);
            this.desk = desk;
        }

        public override void DoZyxPack(Server.Pack.GamePack data)
        {
            PdkLogicInfo packInfo;
            if (data.IsBinary)
            {
                packInfo = MessagePackHelper.Deserialize<PdkLogicInfo>(data.Data);
            }
            else
            {
                // JSON shorter than 10 characters is treated as an auto-play (deposit) packet, a
                // byte array of [seat index, flag], and never reaches CheckPack or GameDo.
                if (data.JsonData.Length < 10)
                {
                    byte[] tuoGuanPack = JsonPack.GetData<byte[]>(data.JsonData);
                    Debug.Info("收到托管包" + data.JsonData.Length.ToString());
                    int index = tuoGuanPack[0];
                    // Only a flag of 0 is applied, so this path clears auto-play: [2,0] sets
                    // PlayTuoGauan[2] to 0 and calls SetDeposit(false) for seat 2. Any other flag
                    // is ignored.
                    if (tuoGuanPack[1] == 0)
                    {
                        Main.GamePack.Info.PlayTuoGauan[index] = tuoGuanPack[1];
                        desk[index].SetDeposit(tuoGuanPack[1] == 1);
                    }
                    return;
                }
                packInfo = JsonPack.GetData<PdkLogicInfo>(data.JsonData);
            }

            // A rejected pack is dropped before anything is merged into GamePack.
            bool pass = Main.CheckPack(packInfo);
            if (!pass)
            {
                Debug.Warning("客户端包内容检查不过。收包错误");
                return;
            }
            // In phase 3 only the sender's BaoZhuang entry is copied; WhoPlay is 1-based, hence
            // the -1. In phase 4 the chosen play is copied and Main.TimeNum is reset to 0. Other
            // phases merge nothing but still run GameDo.
            switch (Main.GamePack.Info.GameZT)
            {
                case 3:
                    Main.GamePack.Info.BaoZhuang[packInfo.WhoPlay - 1] = packInfo.BaoZhuang[packInfo.WhoPlay - 1];
                    break;
                case 4:
                    Main.GamePack.Info.ActivePlayCard = packInfo.ActivePlayCard;
                    Main.TimeNum = 0;
                    break;
            }
            Debug.Info("收到子游戏包GameDo!");

            Main.GameDo();
        }


        public override void StartWar()
        {
            // The tick counter is reset before the base class and the logic start the round.
            timeNum = 0;
            base.StartWar();
            Main.GameStart();
        }

        public void SendGamePack()
        {
            // JSON is built once for old clients and the replay; the MessagePack bytes go to newer
            // clients and to the save.
            string json = JsonPack.GetJson(Main.GamePack);

            byte[] total = Server.MessageHelper.MessagePackSerialize(Main.GamePack);
            for (int i = 0; i < Main.GamePack.Info.PlayNum; i++)
            {
                PlayerDataAsyc player = desk[i];
                if (player == null || player.isRobot) continue;
                if (player.ClientVer > 46)
                {
                    ClearOtherCard(player.seat, total, false);
                }
                else
                {
                    // Old clients get the JSON re-encoded to UTF-8 once per player.
                    byte[] buffer = Encoding.UTF8.GetBytes(json);
                    ClearOtherCard(player.seat, buffer, true);
                }
            }

            // The unmasked pack is what gets saved and recorded for replay, so stored data still
            // holds every hand.
            SaveGameData(total);
            SaveHuiFang(0, json);

        }

        void ClearOtherCard(int pos, byte[] packData, bool isOld)
        {
            try
            {
                // Once OverPos is set, the full pack is sent unchanged and every hand is visible.
                if (Main.GamePack.Info.OverPos > 0)
                {
                    SendPack(pos, packData);
                    return;
                }
                // Works on a freshly decoded copy, so Main.GamePack itself is never altered by the
                // masking.
                PdkGamePack data = isOld ?
                    JsonPack.GetData<PdkGamePack>(Encoding.UTF8.GetString(packData)) :
                    MessagePackHelper.Deserialize<PdkGamePack>(packData);
                for (int i = 0; i < Main.GamePack.Info.PlayNum; i++)
                {
                    if (i == pos) continue;
                    for (int j = 0; j < data.CardPack.Cards[i].CardInfos.Length; j++)
                    {
                        // For each other seat, cards in normal state are kept and every other card
                        // is reset to default. The receiver's own seat is left intact.
                        if (data.CardPack.Cards[i].CardInfos[j].GameState == (int)Cardstatus.normal) continue;
                        data.CardPack.Cards[i].CardInfos[j] = default;
                    }
                }
                // Re-encoded in the same format it arrived in, so old clients still get JSON.
                byte[] cleared = isOld ?
                    Encoding.UTF8.GetBytes(JsonPack.GetJson(data)) :
                    MessagePackHelper.Serialize(data);
                SendPack(pos, cleared);
            }
            catch (Exception ex)
            {
                // On any failure the error is logged and this player receives nothing for this
                // update.
                Debug.Error("发包前清空不是自己手里的牌,msg:" + ex.Message + " code:" + ex.StackTrace);
            }
        }

        public void SaveGameData(byte[] data)
        {
            SaveData(data);
        }

        public override void LoadMem(byte[] data, bool isOld)
        {
            // SetFriendGz runs before the pack is replaced, and LoadInit runs after, so Main is
            // initialized against the restored state.
            Main.SetFriendGz();
            if (isOld)
            {
                Main.GamePack = JsonPack.GetData<PdkGamePack>(Encoding.UTF8.GetString(data));
            }
            else
            {
                Main.GamePack = Server.MessageHelper.MessagePackDeserialize<PdkGamePack>(data);
            }
            Main.LoadInit();
        }

        public override void LoadMemSuccess()
        {
            Main.SetOperation();
        }

        public void GameOver()
        {
            // Each seat's final score is written under key 8 before the final pack is sent and the
            // war is closed.
            for (int i = 0; i < Main.GamePack.Info.PlayNum; i++)
            {
                int score = Main.GamePack.Info.Score[i];
                SetPlayer(i, 8, score);
            }

            SendGamePack();

            WarOver();
        }

        public override void Reconnect(int seat)
        {
            // A negative seat broadcasts to every desk slot (desk.Count). A seat below PlayerCnt
            // targets one player. Anything else only logs a warning.
            if (seat < 0)
            {
                int cnt = desk.Count;
                byte[] total = MessagePackHelper.Serialize(Main.GamePack);
                for (int i = 0; i < cnt; i++)
                {
                    PlayerDataAsyc player = desk[i];
                    if (player == null || player.isRobot) continue;
                    if (player.ClientVer > 46)
                    {
                        ClearOtherCard(player.seat, total, false);
                    }
                    else
                    {
                        byte[] buffer = Encoding.UTF8.GetBytes(JsonPack.GetJson(Main.GamePack));
                        ClearOtherCard(player.seat, buffer, true);
                    }
                }
            }
            else if (seat < desk.PlayerCnt)
            {
                if (desk[seat] == null)
                {
                    Debug.Error("逻辑错误!------{0},PlayerCnt:{1}", seat, desk.PlayerCnt);
                    return;
                }
                byte[] buffer = MessagePackHelper.Serialize(Main.GamePack);
                // Robots never receive packs; the serialized buffer is simply discarded.
                if (desk[seat].isRobot) return;
                if (desk[seat].ClientVer > 46)
                {
                    ClearOtherCard(seat, buffer, false);
                }
                else
                {
                    byte[] oldBuffer = Encoding.UTF8.GetBytes(JsonPack.GetJson(Main.GamePack));
                    ClearOtherCard(seat, oldBuffer, true);
                }
            }
            else
            {
                Debug.Warning("发包位置大于桌子人数!" + seat.ToString() + "," + desk.PlayerCnt.ToString());
            }
        }

        public override void OnTime(int interval)
        {
            timeNum++;
            // Main.DoTime runs on every fifth call: calls 1–4 only count and call 5 resets and
            // fires. The interval argument is not used.
            if (timeNum >= 5)
            {
                timeNum = 0;
                Main.DoTime();
            }
        }

        public override void WarOver()
        {
            // The desk is notified before isFighting is cleared.
            desk.WarOver();
            isFighting = false;
        }

        public Server.Desk GetDesk()
        {
            return desk;
        }
    }
}
