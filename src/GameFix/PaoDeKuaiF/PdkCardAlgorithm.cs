/*
 * Works out plays for a player's hand: which card groups can answer the play on the table, whether
 * any answer exists at all, and which play type a selected set of cards forms. GetTipCardByBtn and
 * GetTipCard build hint lists from per-type finders in PokerLogic, then append the three-ace bomb
 * and ordinary bombs. CheckHaveBigger runs the same finders but stops at the first hit. GetOutCard
 * classifies a selection into a PlayOutCardPdkF by trying card shapes in a fixed order. The
 * private helpers at the end supply the ace and bomb checks that the public methods share.
 */
using GameMessage;
using GameMessage.PaoDeKuaiF;
using GameFix.Poker;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameFix.PaoDeKuaiF
{
    /// <summary>
    /// Needs no instance: every member is static and works only on the arrays, rule and play passed
    /// in, keeping nothing between calls.
    /// </summary>
    public class PdkCardAlgorithm
    {
        /// <summary>
        /// 获取所有可以出牌的牌
        /// </summary>
        /// <param name="outCard">当前别人出的牌</param>
        /// <param name="shoupai">玩家手中的牌</param>
        /// <param name="maxShouPai">自己手上最大的牌</param>
        /// <param name="aaaIsZhaDan">是否 3A可当炸弹</param>
        /// <param name="isOne">为true时，找到能压过的牌就直接返回，不再追加炸弹</param>
        /// <returns></returns>
        public static List<List<TCardInfoPdkF>> GetTipCardByBtn(PlayOutCardPdkF outCard, TCardInfoPdkF[] shoupai, TCardInfoPdkF[] maxShouPai, bool aaaIsZhaDan = false, bool isOne = false)
        {
            // A missing or empty hand yields null, not an empty list, so callers must null-check;
            // every other path returns a list.
            if (shoupai == null || shoupai.Length == 0) return null;
            List<List<TCardInfoPdkF>> cardList = new List<List<TCardInfoPdkF>>();
            //出牌权
            if (outCard.GameNum <= 0)
            {
                // A GameNum of 0 or below on the table play means the player leads, so every card
                // is offered alone, walking the hand from last index to first; e.g. a hand [a,b,c]
                // gives [[c],[b],[a]]. No bombs are appended on this path.
                for (int i = shoupai.Length - 1; i >= 0; i--)
                {
                    List<TCardInfoPdkF> list = new List<TCardInfoPdkF>();
                    list.Add(shoupai[i]);
                    cardList.Add(list);
                }
                return cardList;
            }

            switch (outCard.Type)
            {
                case CardType.DAN_ZHANG:
                    var danZhangs = PokerLogic.GetDanZhang<TCardInfoPdkF>(outCard, shoupai);
                    // The first GetDanZhang call leaves the third argument at its default; only
                    // when it finds nothing is it repeated with true, so the second pass is a
                    // fallback and its results never mix with the first.
                    if (danZhangs == null || !(danZhangs.Count > 0))
                    {
                        danZhangs = PokerLogic.GetDanZhang<TCardInfoPdkF>(outCard, shoupai, true);
                        

                    }
                    if (danZhangs != null && danZhangs.Count>0)
                    {
                        // Candidates are sorted by rank ascending, so the lowest answering single
                        // comes first and each becomes a one-card entry.
                        danZhangs.Sort((x, y) => x.GameNum.CompareTo(y.GameNum));
                        foreach (var item in danZhangs)
                        {
                            List<TCardInfoPdkF> temp = new List<TCardInfoPdkF>() { item };
                            cardList.Add(temp);
                        }
                    }



                    break;
                case CardType.DUI_ZI:
                    // Same two-pass pattern as singles: pairs are searched with false first, and
                    // true is used only if that returned null or nothing. The result replaces
                    // cardList rather than adding to it.
                    cardList = PokerLogic.GetCountCard<TCardInfoPdkF>(outCard, shoupai, 2, false);
                    if (cardList == null || !(cardList.Count > 0))
                    {
                        cardList = PokerLogic.GetCountCard<TCardInfoPdkF>(outCard, shoupai, 2,true);

                    }
                    if (cardList != null)
                    {
                        cardList.Sort((x, y) => x[0].GameNum.CompareTo(y[0].GameNum));
                    }
                    break;
                case CardType.SAN_DAI_ER:
                    cardList = PokerLogic.GetCountCard<TCardInfoPdkF>(outCard, shoupai, 3);

                    if (cardList != null)
                        cardList.Sort((x, y) => x[0].GameNum.CompareTo(y[0].GameNum));

                    break;
                case CardType.SHUN_ZI:
                    cardList = PokerLogic.GetShunZi<TCardInfoPdkF>(outCard, shoupai);
                    if (cardList != null)
                        cardList.Sort((x, y) => x[0].GameNum.CompareTo(y[0].GameNum));
                    break;
                case CardType.LIANDUI:
                    cardList = PokerLogic.GetLianCount<TCardInfoPdkF>(outCard, shoupai, 2);
                    if (cardList != null)
                        cardList.Sort((x, y) => x[0].GameNum.CompareTo(y[0].GameNum));
                    break;
                case CardType.FEIJI:
                    // Planes are the only type that passes maxShouPai through to the finder.
                    cardList = PokerLogic.GetLianCount<TCardInfoPdkF>(outCard, shoupai, 3, maxShouPai);
                    if (cardList != null)
                        cardList.Sort((x, y) => x[0].GameNum.CompareTo(y[0].GameNum));
                    break;
                case CardType.ZHADAN:
                    List<TCardInfoPdkF> zhandanTemp = null;
                    // GetPlayZhaDan fills zhandanTemp with the bomb cards found in the hand as one
                    // flat list, which the lines below cut into bombs.
                    PokerLogic.GetPlayZhaDan<TCardInfoPdkF>(shoupai, ref zhandanTemp);
                    if (zhandanTemp != null && zhandanTemp.Count > 4)
                    {
                        // More than four cards are read as several bombs in blocks of four, each
                        // judged by its first card; e.g. 8 cards give blocks 0–3 and 4–7, and a
                        // block is kept only if its rank beats outCard.GameNum.
                        int zhaDanCount = zhandanTemp.Count / 4;
                        for (int i = 0; i < zhaDanCount; i++)
                        {
                            List<TCardInfoPdkF> oneZhaDan = zhandanTemp.Skip(i * 4).Take(4).ToList();
                            if (oneZhaDan != null && oneZhaDan[0].GameNum > outCard.GameNum)
                                cardList.Add(oneZhaDan);
                        }
                    }
                    else if (zhandanTemp != null && zhandanTemp.Count > 0)
                    {
                        // Four or fewer cards are treated as a single bomb and kept whole when its
                        // first card outranks the table.
                        if (zhandanTemp[0].GameNum > outCard.GameNum)
                            cardList.Add(zhandanTemp);
                    }
                    break;
                default: break;
            }
            // With isOne set, a non-empty match list is returned at once, so neither the three-ace
            // bomb nor ordinary bombs are appended.
            if (isOne && cardList != null && cardList.Count > 0)
            {
                return cardList;
            }
            // Finders may return null; from here cardList is always a list so bombs can be
            // appended.
            if (cardList == null) cardList = new List<List<TCardInfoPdkF>>();
            //获取的能压过的牌，在加上检查炸弹牌逻辑
            if (aaaIsZhaDan)
            {
                //检查3A当炸弹
                List<TCardInfoPdkF> aaaZhaDan = GetAAAZhaDan(shoupai);
                // With the three-ace rule on, all aces of the hand are added as one entry for
                // every table type, a bomb included. GetAAAZhaDan already returns null below
                // three, so this check only filters the null case.
                if (aaaZhaDan != null && aaaZhaDan.Count >= 3)
                {
                    cardList.Add(aaaZhaDan);
                }
            }
            if (outCard.Type != CardType.ZHADAN)
            {
                //先取单个炸弹 判断是否可以出炸弹
                //开始判断玩家手中的大于当前出的牌的牌
                List<TCardInfoPdkF> zhaDanTemp = null;
                PokerLogic.GetPlayZhaDan<TCardInfoPdkF>(shoupai, ref zhaDanTemp);
                if (zhaDanTemp != null && zhaDanTemp.Count > 0)
                {
                    // Bombs are appended only over a non-bomb play, since a bomb on the table was
                    // handled in the switch. The flat list is split into Count / 4 blocks; e.g. 8
                    // cards give two entries of four.
                    int count = zhaDanTemp.Count / 4;
                    // Fewer than four cards gives count 0, and the whole list is added as one
                    // entry.
                    if (count <= 0)
                    {
                        cardList.Add(zhaDanTemp);
                    }
                    else
                    {
                        for (int i = 0; i < count; i++)
                        {
                            cardList.Add(zhaDanTemp.Skip(i * 4).Take(4).ToList());
                        }
                    }
                }
            }
            // Entries come in the order same-type answers, three-ace bomb, ordinary bombs, so a
            // caller walking the list meets type matches before bombs.
            return cardList;
        }

        /// <summary>
        /// Same contract and result order as GetTipCardByBtn, but without the retry passes or
        /// sorting: singles come in hand order, and bombs arrive from GetPlayZhaDans already
        /// grouped one bomb per entry instead of being cut from a flat list. It also returns null
        /// for a missing or empty hand and offers every card alone when GameNum is 0 or below.
        /// </summary>
        public static List<List<TCardInfoPdkF>> GetTipCard(PlayOutCardPdkF outCard, TCardInfoPdkF[] shoupai, TCardInfoPdkF[] maxShouPai, bool aaaIsZhaDan = false, bool isOne = false)
        {
            if (shoupai == null || shoupai.Length == 0) return null;
            List<List<TCardInfoPdkF>> cardList = new List<List<TCardInfoPdkF>>();
            //出牌权
            if (outCard.GameNum <= 0)
            {
                for (int i = shoupai.Length - 1; i >= 0; i--)
                {
                    List<TCardInfoPdkF> list = new List<TCardInfoPdkF>();
                    list.Add(shoupai[i]);
                    cardList.Add(list);
                }
                return cardList;
            }

            switch (outCard.Type)
            {
                case CardType.DAN_ZHANG:
                    // Every card ranked strictly above the single on the table becomes its own
                    // entry, in hand array order; equal ranks do not answer.
                    IEnumerable<TCardInfoPdkF> higherCards = shoupai.Where(x => x.GameNum > outCard.GameNum);
                    if (higherCards.Count() > 0)
                    {
                        foreach (var item in higherCards)
                        {
                            var temp = new List<TCardInfoPdkF>();
                            temp.Add(item);
                            cardList.Add(temp);
                        }
                    }
                    break;
                case CardType.DUI_ZI:
                    // The remaining types delegate to PokerLogic with no fallback call; the
                    // returned list replaces cardList and may be null.
                    cardList = PokerLogic.GetCountCard<TCardInfoPdkF>(outCard, shoupai, 2);
                    break;
                case CardType.SAN_DAI_ER:
                    cardList = PokerLogic.GetCountCard<TCardInfoPdkF>(outCard, shoupai, 3);
                    break;
                case CardType.SHUN_ZI:
                    cardList = PokerLogic.GetShunZi<TCardInfoPdkF>(outCard, shoupai);
                    break;
                case CardType.LIANDUI:
                    cardList = PokerLogic.GetLianCount<TCardInfoPdkF>(outCard, shoupai, 2);
                    break;
                case CardType.FEIJI:
                    cardList = PokerLogic.GetLianCount<TCardInfoPdkF>(outCard, shoupai, 3, maxShouPai);
                    break;
                case CardType.ZHADAN:
                    // Each bomb above the one on the table is its own entry.
                    PokerLogic.GetPlayZhaDans<TCardInfoPdkF>(shoupai, out var higherZhaDans);
                    cardList.AddRange(higherZhaDans.Where(x => x[0].GameNum > outCard.GameNum));
                    break;
                default: break;
            }
            // Null is replaced before the isOne check here, unlike GetTipCardByBtn; the outcome is
            // the same, since isOne only returns early on a non-empty list.
            if (cardList == null) cardList = new List<List<TCardInfoPdkF>>();
            if (isOne && cardList != null && cardList.Count > 0)
            {
                return cardList;
            }
           
            //获取的能压过的牌，在加上检查炸弹牌逻辑
            if (aaaIsZhaDan)
            {
                //检查3A当炸弹
                List<TCardInfoPdkF> aaaZhaDan = GetAAAZhaDan(shoupai);
                // Under the rule the ace group is added whatever the table type, ahead of ordinary
                // bombs.
                if (aaaZhaDan != null && aaaZhaDan.Count >= 3)
                {
                    cardList.Add(aaaZhaDan);
                }
            }
            // Over a non-bomb play every bomb in hand is a valid answer, so none is filtered by
            // rank.
            if (outCard.Type != CardType.ZHADAN)
            {
                //先取单个炸弹 判断是否可以出炸弹
                //开始判断玩家手中的大于当前出的牌的牌
                PokerLogic.GetPlayZhaDans<TCardInfoPdkF>(shoupai, out var zhaDans);
                // Each bomb is its own entry.
                cardList.AddRange(zhaDans);
            }


            return cardList;
        }

        /// <summary>
        /// 检查出牌牌型是为炸弹
        /// </summary>
        /// <param name="cards"></param>
        /// <param name="aaaIsZhaDan"></param>
        /// <returns></returns>
        public static bool IsZhaDan(TCardInfoPdkF[] cards, bool aaaIsZhaDan,bool isCheckPaiCount = true)
        {
            // Only three- or four-card plays can be bombs here: three cards need the three-ace
            // rule and must all be rank 14, and four cards go to the private overload. Longer
            // same-rank groups get false from this method even though the private overload would
            // accept them.
            if (cards == null || cards.Length < 3 || cards.Length > 4) return false;
            if (aaaIsZhaDan && cards.Length == 3)
            {
               return Is3A(cards);
            }
            else if (cards.Length == 4)
            {
                // Two arguments bind to the private IsZhaDan(cards, bool) overload, since C#
                // prefers the candidate that needs no default filled in; isCheckPaiCount then
                // makes it compare the bomb size with the card count.
                return IsZhaDan(cards,isCheckPaiCount);
            }
            return false;
        }

        /// <summary>
        /// 检查大过别人出的牌
        /// </summary>
        /// <param name="outCard">别人出的牌</param>
        /// <param name="shouPai">玩家手中的牌</param>
        /// <param name="maxShouPai">玩家手中的牌最大牌</param>
        /// <param name="aaaIsZhaDan">是否 3A可当炸弹</param>
        /// <returns></returns>
        public static bool CheckHaveBigger(PlayOutCardPdkF outCard, TCardInfoPdkF[] shouPai, TCardInfoPdkF[] maxShouPai, bool aaaIsZhaDan = false)
        {
            // Returns on the first sign of an answer: a type match, the three-ace bomb, or any
            // bomb over a non-bomb play. Unlike the tip methods it has no lead check, so the table
            // type decides even when GameNum is 0.
            if (shouPai == null || shouPai.Length == 0) return false;
            List<List<TCardInfoPdkF>> cardList = null;
            List<TCardInfoPdkF> cardList2 = null;
            switch (outCard.Type)
            {
                case CardType.DAN_ZHANG:
                    // A single is beaten by any strictly higher rank, checked directly without
                    // PokerLogic.
                    if (shouPai.Where(x => x.GameNum > outCard.GameNum).Count() > 0) return true;
                    break;
                case CardType.DUI_ZI:
                    cardList = PokerLogic.GetCountCard<TCardInfoPdkF>(outCard, shouPai, 2);
                    if (cardList != null && cardList.Count > 0) return true;
                    break;
                case CardType.SAN_DAI_ER:
                    cardList = PokerLogic.GetCountCard<TCardInfoPdkF>(outCard, shouPai, 3);
                    if (cardList != null && cardList.Count > 0) return true;
                    break;
                case CardType.SHUN_ZI:
                    cardList = PokerLogic.GetShunZi<TCardInfoPdkF>(outCard, shouPai);
                    if (cardList != null && cardList.Count > 0) return true;
                    break;
                case CardType.LIANDUI:
                    cardList = PokerLogic.GetLianCount<TCardInfoPdkF>(outCard, shouPai, 2);
                    if (cardList != null && cardList.Count > 0) return true;
                    break;
                case CardType.FEIJI:
                    cardList = PokerLogic.GetLianCount<TCardInfoPdkF>(outCard, shouPai, 3, maxShouPai);
                    if (cardList != null && cardList.Count > 0) return true;
                    break;
                case CardType.ZHADAN:
                    // With no bomb in hand only the three-ace check below can answer a bomb.
                    bool isOk = PokerLogic.GetPlayZhaDan<TCardInfoPdkF>(shouPai, ref cardList2);
                    if (!isOk) break;
                    // Any bomb card outranking the table play is enough; cards are compared one by
                    // one, not as groups.
                    foreach (var item in cardList2)
                    {
                        if (item.GameNum > outCard.GameNum)
                        {
                            return true;
                        }
                    }
                    break;
                default: break;
            }

            // 检查3A当炸弹
            if (aaaIsZhaDan)
            {
                // With the rule on, holding three or more aces answers any play, bombs included,
                // so this returns true before the bomb check below.
                List<TCardInfoPdkF> aaaZhaDan = GetAAAZhaDan(shouPai);
                if (aaaZhaDan != null && aaaZhaDan.Count >= 3)
                {
                    return true;
                }
            }

            //开始判断玩家手中的大于当前出的牌的牌
            if (outCard.Type != CardType.ZHADAN)
                return PokerLogic.GetPlayZhaDan<TCardInfoPdkF>(shouPai, ref cardList2);
            return false;
        }

        /// <summary>
        /// 获取玩家出牌的牌型，游戏本身逻辑
        /// </summary>
        /// <param name="selectCards">玩家选择出的牌</param>
        /// <param name="shouPai"></param>
        /// <param name="wangfa"></param>
        /// <param name="paycard">返回的牌型（如果牌型返回失败，代表玩家本局游戏没出牌）</param>
        /// <returns></returns>
        public static bool GetOutCard(TCardInfoPdkF[] selectCards, TCardInfoPdkF[] shouPai, PdkRule wangfa, out PlayOutCardPdkF paycard)
        {
            // paycard is created before any check, so the out value is never null even when the
            // method returns false.
            paycard = new PlayOutCardPdkF();
            if (selectCards == null || selectCards.Length == 0 || shouPai == null || shouPai.Length == 0) return false;
            // Except is lazy and is only counted after the sort below; paiBuGou becomes true when
            // no hand card lies outside the selection, i.e. the player is playing out the whole
            // hand.
            IEnumerable<TCardInfoPdkF> restCards = shouPai.Except(selectCards);
            PokerLogic.SortCardByGameNum<TCardInfoPdkF>(ref selectCards);
            //检查牌是否不够
            bool paiBuGou = restCards.Count() <= 0;
            // Filled by the four-with-extras, three-with-two and plane checks, which report the
            // rank of their core group rather than the first card.
            byte gameNum = 0;
            //单牌
            if (selectCards.Length == 1)
            {
                // One card is always a valid single, ranked by its own GameNum.
                paycard.Ids = new byte[] { selectCards[0].ID };
                paycard.GameNum = selectCards[0].GameNum;
                paycard.Type = CardType.DAN_ZHANG;
            }
            //两张牌
            else if (selectCards.Length == 2)
            {
                //检查对子
                if (PokerLogic.IsDuiZi<TCardInfoPdkF>(selectCards))
                {
                    paycard.Ids = selectCards.Select(x => x.ID).ToArray();
                    paycard.GameNum = selectCards[0].GameNum;
                    paycard.Type = CardType.DUI_ZI;
                }
                else
                    return false;
            }
            //三张牌检查
            else if (selectCards.Length == 3)
            {
                //如果开启3A当炸弹规则
                if (wangfa.AAAIsZhaDan && Is3A(selectCards))
                {
                    // Three aces count as a bomb when the rule is on, ranked by the first card, so
                    // rank 14.
                    paycard.Ids = selectCards.Select(x => x.ID).ToArray();
                    paycard.GameNum = selectCards[0].GameNum;
                    paycard.Type = CardType.ZHADAN;
                }
                else
                {
                    //三带
                    bool isSanZhang = selectCards[0].GameNum == selectCards[1].GameNum && selectCards[2].GameNum == selectCards[1].GameNum;
                    // Three of a rank with no extras is accepted only as the final cards of the
                    // hand, typed as SAN_DAI_ER; e.g. 888 with cards still left returns false.
                    if (isSanZhang && paiBuGou)
                    {
                        paycard.GameNum = selectCards[0].GameNum;
                        paycard.Type = CardType.SAN_DAI_ER;
                        paycard.Ids = selectCards.Select(x => x.ID).ToArray();
                    }
                    else
                        return false;
                }

            }
            //复杂牌型检查
            else
            {
                //是否炸弹
                if (IsZhaDan(selectCards))
                {
                    // Four or more cards are tried in a fixed order, and the first shape that fits
                    // wins. A bomb is tested first with the private overload, which also accepts
                    // more than four same-rank cards if GetPlayZhaDan counts them all.
                    paycard.GameNum = selectCards[0].GameNum;
                    paycard.Type = CardType.ZHADAN;
                    paycard.Ids = selectCards.Select(x => x.ID).ToArray();
                    return true;
                }
                else if (wangfa.SiDai2 && IsSiDai2(selectCards, !paiBuGou, out gameNum))
                {
                    // The four-with-extras shapes run only when their rule flag is on. They
                    // receive !paiBuGou, so while cards remain in hand the exact length (6 or 7)
                    // is required and only the last cards may use a shorter tail; e.g. 7777+3 as
                    // the whole hand can pass as SIDAI_2 ranked 7 if GetPlayZhaDan finds the four
                    // sevens.
                    paycard.GameNum = gameNum;
                    paycard.Type = CardType.SIDAI_2;
                    paycard.Ids = selectCards.Select(x => x.ID).ToArray();
                }
                else if (wangfa.SiDai3 && IsSiDai3(selectCards, !paiBuGou, out gameNum))
                {
                    paycard.GameNum = gameNum;
                    paycard.Type = CardType.SIDAI_3;
                    paycard.Ids = selectCards.Select(x => x.ID).ToArray();
                }
                else if (PokerLogic.IsShunzi<TCardInfoPdkF>(selectCards))
                { //如果是顺子
                    // Straights and consecutive pairs take the rank of the first card after
                    // SortCardByGameNum.
                    paycard.GameNum = selectCards[0].GameNum;
                    paycard.Type = CardType.SHUN_ZI;
                    paycard.Ids = selectCards.Select(x => x.ID).ToArray();
                }
                else if (PokerLogic.IsLianDui<TCardInfoPdkF>(selectCards))
                { //如果是连对
                    paycard.GameNum = selectCards[0].GameNum;
                    paycard.Type = CardType.LIANDUI;
                    paycard.Ids = selectCards.Select(x => x.ID).ToArray();
                }
                else if (PokerLogic.IsSanDaiEr<TCardInfoPdkF>(selectCards, paiBuGou,ref gameNum))
                { //如果是三带二
                    // Three-with-two and planes get their rank from the checker through gameNum,
                    // and both are told through paiBuGou whether this is the whole hand.
                    paycard.GameNum = gameNum;
                    paycard.Type = CardType.SAN_DAI_ER;
                    paycard.Ids = selectCards.Select(x => x.ID).ToArray();
                }
                else if (PokerLogic.IsFeiJi<TCardInfoPdkF>(selectCards, paiBuGou, true,ref gameNum))
                { //如果是飞机
                    paycard.GameNum = gameNum;
                    paycard.Type = CardType.FEIJI;
                    paycard.Ids = selectCards.Select(x => x.ID).ToArray();
                }
                else return false;


                // Reached only when one shape matched; every failed shape has already returned
                // false.
                return true;
            }
            return true;
        }



        #region 其他扩展，检查3A 检查玩家手中所有炸弹   检查玩家是为炸弹

        /// <summary>
        /// 检查是不是3A
        /// </summary>
        /// <param name="cards"></param>
        /// <returns></returns>
        private static bool Is3A(TCardInfoPdkF[] cards)
        {
            // Only exactly three cards can pass, and each must be rank 14.
            if (cards == null) return false;
            if (cards.Length != 3) return false;
            if (cards[0].GameNum == 14 && cards[1].GameNum == 14 && cards[2].GameNum == 14)
                return true;
            else return false;
        }

        /// <summary>
        /// 检查玩家手中是不是有3A
        /// </summary>
        /// <param name="cards"></param>
        /// <returns></returns>
        private static List<TCardInfoPdkF> GetAAAZhaDan(TCardInfoPdkF[] cards)
        {
            // Collects every rank-14 card, so four aces come back as a list of four; below three
            // it returns null rather than an empty list.
            if (cards == null) return null;
            if (cards.Length < 3) return null;
            List<TCardInfoPdkF> result = new List<TCardInfoPdkF>();
            for (int i = 0; i < cards.Length; i++)
            {
                if (cards[i].GameNum == 14)
                {
                    result.Add(cards[i]);
                }
            }
            if (result.Count >= 3)
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// 检查是不是四带三，并且返回炸弹的牌值
        /// </summary>
        /// <param name="selectCards"></param>
        /// <param name="gameNum">炸弹的牌值大小</param>
        /// <returns></returns>
        private static bool IsSiDai3(TCardInfoPdkF[] selectCards, bool isPaiBuGou, out byte gameNum)
        {
            // Only 5 to 7 cards are considered. Apart from the length, the test is whether
            // GetPlayZhaDan finds a bomb in the selection; the other cards are not checked.
            gameNum = 0;
            if (selectCards == null || selectCards.Length < 5 || selectCards.Length > 7) return false;
            // isPaiBuGou is true when the caller still has cards left, and then exactly seven
            // cards are required.
            if (isPaiBuGou && selectCards.Length != 7) return false;
            List<TCardInfoPdkF> zhaDanCards = null;
            bool isOK = PokerLogic.GetPlayZhaDan<TCardInfoPdkF>(selectCards, ref zhaDanCards);
            if (!isOK) return isOK;
            // zhaDanCards holds the bomb cards found inside the selection, and its first card gives the
            // rank of the whole play.
            gameNum = zhaDanCards[0].GameNum;
            return true;
        }

        /// <summary>
        /// 检查是不是四带二，并且返回炸弹的牌值
        /// </summary>
        /// <param name="selectCards"></param>
        /// <param name="gameNum">炸弹的牌值大小</param>
        /// <returns></returns>
        private static bool IsSiDai2(TCardInfoPdkF[] selectCards, bool isPaiBuGou, out byte gameNum)
        {
            // Same test as IsSiDai3 with a 5 to 6 card range; with cards left in hand exactly six
            // are required, e.g. 9999+4+5.
            gameNum = 0;
            if (selectCards == null || selectCards.Length < 5 || selectCards.Length > 6) return false;
            if (isPaiBuGou && selectCards.Length != 6) return false;
            List<TCardInfoPdkF> zhaDanCards = null;
            bool isOK = PokerLogic.GetPlayZhaDan<TCardInfoPdkF>(selectCards, ref zhaDanCards);
            if (!isOK) return isOK;
            // The first bomb card's rank becomes the rank of the whole play.
            gameNum = zhaDanCards[0].GameNum;
            return true;
        }

        /// <summary>
        /// 检查牌是否为炸弹
        /// </summary>
        /// <param name="selectCards"></param>
        /// <returns></returns>
        private static bool IsZhaDan(TCardInfoPdkF[] selectCards, bool isCheckPaiCount= true)
        {
            // Needs four or more cards of one rank; the first card's GameNum is remembered and any
            // different rank returns false.
            if (selectCards == null || selectCards.Length < 4) return false;
            //牌值检查
            int num = 0;
            foreach (var item in selectCards)
            {
                if (num == 0)
                {
                    num = item.GameNum;
                }
                else if (num != item.GameNum)
                {
                    return false;
                }
            }
            List<TCardInfoPdkF> zhaDanCards = null;
            // GetPlayZhaDan must also accept the cards. With isCheckPaiCount, the number of bomb
            // cards it reports must equal the selection size, so every selected card belongs to
            // the bomb; with it off, any success is enough.
            bool isOK = PokerLogic.GetPlayZhaDan<TCardInfoPdkF>(selectCards, ref zhaDanCards);
            if (!isOK) return isOK;
            if (isCheckPaiCount)
            {
                return selectCards.Length == zhaDanCards.Count;
            }
            return true;
        }

        /// <summary>
        /// 检查牌中是否存在炸弹（同一牌值4张及以上，或开启3A炸弹时正好3张A）
        /// </summary>
        /// <param name="selectCards"></param>
        /// <param name="aaaIsBomb"></param>
        /// <returns></returns>

        public static bool IsHaveBomb(TCardInfoPdkF[] selectCards, bool aaaIsBomb)
        {
            // Counts cards per rank, so a bomb anywhere in the selection counts even with other
            // cards mixed in; e.g. [5,5,5,5,9] gives {5:4, 9:1} and returns true.
            if (selectCards == null || selectCards.Length < 3) return false;
            // Without the ace rule a bomb needs four cards, so shorter input is rejected before
            // counting.
            if (!aaaIsBomb && selectCards.Length < 4) return false;
            Dictionary<int, int> numCounts = new Dictionary<int, int>();
            for (int i = 0; i < selectCards.Length; i++)
            {
                if (numCounts.ContainsKey(selectCards[i].GameNum))
                {
                    numCounts[selectCards[i].GameNum]++;
                }
                else
                {
                    numCounts[selectCards[i].GameNum] = 1;
                }
            }
            foreach (var item in numCounts)
            {
                // Exactly three aces count only with the rule on; four or more of any rank, aces
                // included, always count. Three aces with the rule off fall through to false.
                if (aaaIsBomb && item.Key == 14 && item.Value == 3) return true;
                else if (item.Value >= 4) return true;
            }
            return false;
        }
        #endregion
    }
}
