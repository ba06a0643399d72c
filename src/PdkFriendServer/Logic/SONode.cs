/*
 * Keeps per-action visit and win counters for one search node, so a caller can record playout
 * outcomes with Visit and pick the action with the highest win rate with BestChild. Out-of-range
 * indexes are ignored on write and read as zero.
 */
using System;

namespace PdkFriendServer.Logic
{
    /// <summary>
    /// 轻量级 SO 博弈树节点 - 统计每个动作的访问次数与胜场
    /// </summary>
    class SONode
    {
        private readonly int[] _wins;
        private readonly int[] _visits;

        public SONode(int n)
        {
            _wins = new int[n];
            _visits = new int[n];
        }

        /// <summary>记录第 i 个动作的胜负（w=true 表示自己胜）</summary>
        public void Visit(int i, bool w)
        {
            // Out-of-range indexes are silently ignored rather than throwing.
            if (i >= 0 && i < _visits.Length)
            {
                _visits[i]++;
                if (w) _wins[i]++;
            }
        }

        public double WinRate(int i)
        {
            return (i >= 0 && i < _visits.Length && _visits[i] > 0)
                ? (double)_wins[i] / _visits[i] : 0;
        }

        public int VisitCount(int i)
        {
            return (i >= 0 && i < _visits.Length) ? _visits[i] : 0;
        }

        /// <summary>返回胜率最高的子节点索引（在前 n 个中）</summary>
        public int BestChild(int n)
        {
            // A strict comparison keeps the lowest index on ties. If every action has rate 0,
            // index 0 wins because bestWR starts at -1. The result is -1 only when n is 0 or less,
            // or when the node has no actions.
            int best = -1;
            double bestWR = -1;
            for (int i = 0; i < Math.Min(n, _visits.Length); i++)
            {
                double wr = WinRate(i);
                if (wr > bestWR) { bestWR = wr; best = i; }
            }
            return best;
        }
    }
}
