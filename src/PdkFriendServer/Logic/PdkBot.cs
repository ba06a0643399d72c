/*
 * Picks a move for a bot seat in a run-fast card game. DecidePlay asks PdkCardAlgorithm.GetTipCard
 * for plays that answer the current highest play, turns each into a PlayOutCardPdkF with MakePlay
 * and scores it with ScorePlay. When not leading it also scores a pass with ScorePass, then logs
 * and returns the top score. Scores favour aggressive play when an opponent's remaining count,
 * read from ShenYuCard, is low.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using GameMessage;
using GameMessage.PaoDeKuaiF;
using GameFix.PaoDeKuaiF;

namespace PdkFriendServer.Logic
{
    public class PdkBot : IPdkBot
    {
        public bool DecideBaoZhuang(PdkBotView view)
        {
            // Counts cards with GameNum 11 or higher; for example, seven such cards returns true.
            int n = view.MyHand.Count(c => c.GameNum >= 11);
            return n >= 6;
        }

        public PlayOutCardPdkF DecidePlay(PdkBotView view)
        {
            var hand = view.MyHand;
            // A GameNum of 0 or less means there is nothing to beat, so the bot leads and no pass
            // is offered.
            bool isFirst = view.MaxPlayCard.GameNum <= 0;
            var lastHand = isFirst ? null : GetMaxPlayerHand(view);

            var options = PdkCardAlgorithm.GetTipCard(
                view.MaxPlayCard, hand, lastHand,
                view.Rule.AAAIsZhaDan, false);

            var scored = new List<(PlayOutCardPdkF play, int score)>();
            if (!isFirst)
                scored.Add((Pass(view), ScorePass(view)));

            if (options != null)
                foreach (var opt in options)
                {
                    var play = MakePlay(opt, view.MyPos);
                    // Cards left after this play: a 10-card hand playing a 3-card option leaves 7.
                    scored.Add((play, ScorePlay(play, hand.Length - opt.Count, view)));
                }

            // Leading with no options still yields a pass.
            if (scored.Count == 0) return Pass(view);
            scored.Sort((a, b) => b.score.CompareTo(a.score));
            var best = scored[0];
            string tag = best.play.Type != CardType1.Pass
                ? $"{best.play.Type}:{best.play.Ids?.Length ?? 0}cards"
                : "pass";
            Console.WriteLine($"[Bot pos{view.MyPos}] hand:{hand.Length} L:{GetLeftCount(view)} R:{GetRightCount(view)} => {tag}");
            return best.play;
        }

        /// <summary>
        /// GameNum comes from the first card, the type from the shape of the cards.
        /// </summary>
        static PlayOutCardPdkF MakePlay(List<TCardInfoPdkF> cards, int pos) => new PlayOutCardPdkF
        {
            Pos = (byte)pos,
            GameNum = cards[0].GameNum,
            Ids = cards.Select(x => x.ID).ToArray(),
            Type = IsmctsBot.InferType(cards)
        };

        static PlayOutCardPdkF Pass(PdkBotView view) => new PlayOutCardPdkF
        {
            Pos = (byte)view.MyPos,
            Type = CardType1.Pass
        };

        static TCardInfoPdkF[] GetMaxPlayerHand(PdkBotView view) => null;

        int ScorePlay(PlayOutCardPdkF play, int remainingAfter, PdkBotView view)
        {
            int score = 0;
            int l = GetLeftCount(view), r = GetRightCount(view);

            // Emptying the hand outranks every other score.
            if (remainingAfter == 0) return 10000;

            if (l <= 3 || r <= 3) score += 300;
            if (l <= 2 || r <= 2) score += 500;
            // Fewer cards left scores higher: 7 left adds (20-7)*15 = 195, and more than 20 left
            // subtracts.
            score += (20 - remainingAfter) * 15;

            // Counts as a bomb by type, or when the hand holds four cards of the played GameNum
            // with GameState 1.
            bool isBomb = play.Type == CardType1.ZHADAN ||
                (play.Ids != null && play.Ids.Length == 4 &&
                    view.MyHand.Count(x => x.GameNum == play.GameNum && x.GameState == 1) == 4);
            if (isBomb)
            {
                // A bomb is rewarded when an opponent has 5 or fewer cards or the bot is nearly
                // out, and is penalised otherwise.
                if (l <= 5 || r <= 5) score += 400;
                else if (remainingAfter <= 4) score += 200;
                else score -= 80;
            }

            int playedCount = view.MyHand.Length - remainingAfter;
            score += playedCount * 8;

            if (play.Type != CardType1.Pass) score += 60;

            // When leading under HeiTao3BiChu, a play containing a card whose ID equals 3 gets a
            // bonus.
            if (view.Rule.HeiTao3BiChu && view.MaxPlayCard.GameNum <= 0)
                if (play.Ids != null && play.Ids.Any(x => x == 3))
                    score += 150;
            return score;
        }

        int ScorePass(PdkBotView view)
        {
            // A pass starts at -80 and drops to -480 when an opponent holds 3 or fewer cards.
            int s = -80;
            if (GetLeftCount(view) <= 3 || GetRightCount(view) <= 3) s -= 400;
            return s;
        }

        /// <summary>
        /// Indexes modulo the array length: with length 3 and MyPos 1, left reads index 1 and right
        /// reads index 2.
        /// </summary>
        int GetLeftCount(PdkBotView view) => view.ShenYuCard[view.MyPos % view.ShenYuCard.Length];
        int GetRightCount(PdkBotView view) => view.ShenYuCard[(view.MyPos - 2 + view.ShenYuCard.Length) % view.ShenYuCard.Length];
    }
}
