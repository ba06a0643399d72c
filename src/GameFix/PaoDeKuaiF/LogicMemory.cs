/*
 * Holds per-game counters as a value struct; Init zeroes WarCount and ShangYou.
 */
namespace GameFix.PaoDeKuaiF
{
    public struct LogicMemory
    {
        public int WarCount;
        public byte ShangYou;
        public byte BombCount;
        public void Init()
        {
            WarCount = 0;
            ShangYou = 0;
        }
    }
}
