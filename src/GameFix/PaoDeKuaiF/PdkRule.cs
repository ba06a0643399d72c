/*
 * Holds the on/off options of one game of this card variant, plus one count, and turns them into a
 * readable summary. ToString checks the flags in a fixed order and appends one phrase for each
 * flag that is set. TuoGuanNum is not part of that text.
 */
using System.Text;

namespace GameFix.PaoDeKuaiF
{
    public class PdkRule
    {

        /// <summary>
        /// When set, this adds the first phrase of the summary.
        /// </summary>
        public bool JingDianWanFa = false;
        //必压
        public bool BiYa = false;
        //15张玩法
        public bool Zhang15 = false;
        //关牌玩法
        public bool GuanPai = false;
        //首局3先出
        public bool ShouJu3 = false;
        //每局3先出
        public bool MeiJu3 = false;
        //四带三
        public bool SiDai3 = false;
        //四带二
        public bool SiDai2 = false;
        //显示剩余牌
        public bool XianShenYuPai = false;
        //红桃10扎鸟
        public bool HongTao10ZhaNiao = false;
        //炸弹加10分
        public bool ZhaDanDeFen = false;
        //3个A是炸弹
        public bool AAAIsZhaDan = false;
        //下家报单 上家有压必压
        public bool XiaJiaBaoDan = false;
        //可包庄
        public bool BaoZhuang = false;
        //托管局数
        public int TuoGuanNum;
        //首局黑桃三首次必出
        public bool HeiTao3BiChu = false;
        /// <summary>
        /// The result is never empty, because the BiYa phrase is always added. For example, if only
        /// Zhang15 and BiYa are true, the result is "15张玩法, 必压, ".
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            if (this.JingDianWanFa)
            {
                builder.Append("经典玩法, ");
            }
            if (this.Zhang15)
            {
                builder.Append("15张玩法, ");
            }
            if (this.GuanPai)
            {
                builder.Append("关牌玩法, ");
            }
            // MeiJu3 is checked before ShouJu3, the reverse of their field order, so its phrase
            // comes first.
            if (this.MeiJu3)
            {
                builder.Append("每局黑桃3先出, ");
            }
            if (this.ShouJu3)
            {
                builder.Append("首局黑桃3先出, ");
            }
            if (this.SiDai3)
            {
                builder.Append("四带三, ");
            }
            if (this.SiDai2)
            {
                builder.Append("四带二, ");
            }
          
            if (this.HongTao10ZhaNiao)
            {
                builder.Append("红桃10扎鸟, ");
            }
            if (this.ZhaDanDeFen)
            {
                builder.Append("炸弹加10, ");
            }
            if (this.AAAIsZhaDan)
            {
                builder.Append("3A为最大炸弹, ");
            }
            if (this.BaoZhuang)
            {
                builder.Append("包庄, ");
            }
            // Unlike the other flags, BiYa adds text whether it is true or false.
            builder.Append(BiYa ? "必压, " : "不必压, ");
           
            if (this.XianShenYuPai)
            {
                builder.Append("显示剩余牌数, ");
            }
            if (this.XiaJiaBaoDan)
            {
                builder.Append("下家报单，上家有压必压, ");
            }
            if (this.HeiTao3BiChu)
            {
                // This last phrase ends with a space rather than ", ".
                builder.Append("首局黑桃三首次必出 ");
            }
            return builder.ToString();
        }
    }
}
