// Stand-in for the game server framework this module plugs into: the desk, its players and the
// base class of a desk's game. Only the members the module calls, plus what a host or a test needs
// to set a desk up and read back what the game sent, saved and scored.
using Server.Data;

namespace Server
{
    /// <summary>A table of the game server: its seats, its room rules and its int slots.</summary>
    public class Desk
    {
        private readonly PlayerDataAsyc[] players;
        private readonly int[] deskInts = new int[16];

        public ObjectModel.DeskInfo deskinfo = new ObjectModel.DeskInfo();

        /// <summary>The room's rule string, one character an option.</summary>
        public readonly string RoomGz;

        public Desk(string roomGz, params PlayerDataAsyc[] players)
        {
            RoomGz = roomGz;
            this.players = players;
            for (int i = 0; i < players.Length; i++)
            {
                if (players[i] != null) players[i].seat = i;
            }
        }

        /// <summary>The player at a seat, null for an empty seat.</summary>
        public PlayerDataAsyc this[int seat] => seat >= 0 && seat < players.Length ? players[seat] : null;

        public int Count => players.Length;

        public int PlayerCnt => players.Count(p => p != null);

        public int GetDeskInt(int index) => deskInts[index];

        /// <summary>Counts the finished game into slot 8, the games played in the series.</summary>
        public void WarOver()
        {
            deskInts[8]++;
        }
    }

    /// <summary>The base of a desk's game, created by the server for each desk.</summary>
    public abstract class GameDo
    {
        private readonly Desk hostDesk;

        public bool isFighting;

        /// <summary>Every packet sent, by seat, in order.</summary>
        public readonly Dictionary<int, List<byte[]>> SentPacks = new Dictionary<int, List<byte[]>>();

        /// <summary>The last memory saved, which LoadMem is given after a restart.</summary>
        public byte[] SavedData;

        public readonly List<string> HuiFang = new List<string>();

        /// <summary>Values set on players, by seat and key (key 8 is the game's score).</summary>
        public readonly Dictionary<(int Seat, int Key), int> PlayerValues = new Dictionary<(int Seat, int Key), int>();

        protected GameDo(Desk desk)
        {
            hostDesk = desk;
        }

        public abstract void DoZyxPack(Pack.GamePack data);

        public virtual void StartWar()
        {
            isFighting = true;
        }

        public abstract void LoadMem(byte[] data, bool isOld);

        public abstract void LoadMemSuccess();

        public abstract void Reconnect(int seat);

        public abstract void OnTime(int interval);

        public abstract void WarOver();

        public void SendPack(int seat, byte[] data)
        {
            if (!SentPacks.TryGetValue(seat, out var list))
            {
                SentPacks[seat] = list = new List<byte[]>();
            }
            list.Add(data);
        }

        public void SaveData(byte[] data)
        {
            SavedData = data;
        }

        public void SaveHuiFang(int type, string data)
        {
            HuiFang.Add(data);
        }

        public void SetPlayer(int seat, int key, int value)
        {
            PlayerValues[(seat, key)] = value;
        }

        public int GetDeskInt(int index) => hostDesk.GetDeskInt(index);

        public string GetRoomGz() => hostDesk.RoomGz;

        /// <summary>The first deposited seat, else -1.</summary>
        public int GetPlayerFirstDepositSeat()
        {
            for (int i = 0; i < hostDesk.Count; i++)
            {
                if (hostDesk[i] != null && hostDesk[i].isDePosit) return i;
            }
            return -1;
        }
    }
}

namespace Server.Data
{
    /// <summary>A player at a desk.</summary>
    public class PlayerDataAsyc
    {
        public bool isRobot;
        /// <summary>Above 46 the client reads MessagePack, else JSON.</summary>
        public int ClientVer;
        public int seat;
        public bool isDePosit;
        /// <summary>1 while offline.</summary>
        public int outline;
        public bool WaitOperation;
        public int AutoDepositTime;

        public void SetDeposit(bool deposit)
        {
            isDePosit = deposit;
        }
    }
}

namespace Server.Pack
{
    /// <summary>A packet from a client: MessagePack bytes or JSON text.</summary>
    public class GamePack
    {
        public bool IsBinary;
        public byte[] Data;
        public string JsonData;
    }
}
