/*
 * Chooses a card-game play by scoring each option with an ONNX value model. DecidePlay gathers
 * options from the tip-card helper. When leading, it also adds pairs, triples with two, sequences
 * and bombs; when following, it adds a pass. With probability epsilon it picks an option at
 * random. Otherwise it encodes the hand left after each option, together with the shared card
 * tracker, and keeps the highest score. Both decision methods update the tracker first, so its
 * state builds up across calls.
 */
using GameFix.PaoDeKuaiF;
using GameFix.Poker;
using GameMessage.PaoDeKuaiF;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace PdkFriendServer.Logic;

public class NeuralBot : IPdkBot
{
    /// <summary>
    /// Loaded once from the model file and reused for every inference; Dispose releases it.
    /// </summary>
    private readonly InferenceSession _session;
    private readonly Random _rng;
    /// <summary>
    /// Chance of picking a random candidate instead of the best-scored one; the default 0.05 means
    /// about one decision in twenty that has two or more options.
    /// </summary>
    private readonly float _epsilon;
    /// <summary>
    /// Every decision call updates this before any encoding, so its record of cards carries over
    /// from call to call for this bot instance.
    /// </summary>
    private readonly CardTracker _tracker = new();

    private const int NumRanks = 13;
    private const int NumSuits = 4;
    private const int NumChannels = 7;
    /// <summary>
    /// Seven channels of 13 ranks by 4 suits give 364 inputs, the width RunInference gives to the
    /// tensor.
    /// </summary>
    private const int InputDim = NumChannels * NumRanks * NumSuits;
    private const int OutputDim = 1;

    private static readonly int[] Ranks = { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 16 };

    public NeuralBot(string modelPath = "model.onnx", float epsilon = 0.05f)
    {
        var opts = new SessionOptions { LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR };
        _session = new InferenceSession(modelPath, opts);
        _rng = new Random();
        _epsilon = epsilon;
    }

    /// <summary>
    /// Declares when HandOptimizer counts three plays or fewer to empty the hand; a count of 3
    /// returns true and 4 returns false.
    /// </summary>
    public bool DecideBaoZhuang(PdkBotView view)
    {
        _tracker.Update(view);
        int minPlays = HandOptimizer.MinPlays(view.MyHand);
        return minPlays <= 3;
    }

    public PlayOutCardPdkF DecidePlay(PdkBotView view)
    {
        _tracker.Update(view);
        var hand = view.MyHand;
        if (hand.Length == 0) return Pass(view);

        // A card to beat with a positive rank means following; zero or less means this seat leads
        // and may not pass.
        bool mustPlay = view.MaxPlayCard.GameNum <= 0;
        var rawCandidates = PdkCardAlgorithm.GetTipCard(view.MaxPlayCard, hand, null, view.Rule.AAAIsZhaDan, false);

        var candidates = new List<(PlayOutCardPdkF play, int rank)>();
        if (rawCandidates != null)
        {
            foreach (var c in rawCandidates)
            {
                // The tuple's rank is the index of the candidate's first card, or -1 for a rank
                // RankToIdx does not know.
                int rank = c[0].GameNum;
                int rankIdx = RankToIdx(rank);
                candidates.Add((MakePlay(c, view.MyPos), rankIdx));
            }
        }

        // Only when leading are pairs, triples with two, sequences and bombs built from this hand
        // added to the helper's list.
        if (mustPlay)
            AddMultiCardCandidates(hand, view.MyPos, candidates);

        // Passing is offered only while following, so a leading seat plays cards whenever any
        // candidate exists.
        if (!mustPlay)
            candidates.Add((Pass(view), 0));

        // With nothing playable the bot passes, even when leading; a single option is returned
        // without a model call.
        if (candidates.Count == 0) return Pass(view);
        if (candidates.Count == 1) return candidates[0].play;

        // The random pick skips the model entirely and may choose pass.
        if (_rng.NextDouble() < _epsilon)
        {
            var pick = candidates[_rng.Next(candidates.Count)];
            return pick.play;
        }

        float bestValue = float.MinValue;
        int bestIdx = 0;
        var diag = new System.Text.StringBuilder();

        // Only the first eight candidates are labelled in the log line; the second loop still
        // scores the rest, so the choice covers every candidate.
        int limit = Math.Min(candidates.Count, 8);
        for (int i = 0; i < limit; i++)
        {
            var cand = candidates[i];
            var play = cand.play;
            // Removes the candidate's cards by ID to get the hand that would remain; a pass has no
            // IDs and keeps the full hand.
            var afterHand = play.Ids is { Length: > 0 }
                ? hand.Where(c => !play.Ids.Contains(c.ID)).ToArray()
                : hand;

            var state = EncodeAfterPlay(view, afterHand, play);
            var outputs = RunInference(state);
            float value = outputs.Length > 0 ? outputs[0] : 0f;

            string label = play.Ids is { Length: > 0 }
                ? $"{play.Ids.Length}c r{play.GameNum}"
                : "pass";
            diag.Append($" {label}={value:F2}");

            // The strict comparison keeps the earlier candidate when scores are equal.
            if (value > bestValue) { bestValue = value; bestIdx = i; }
        }

        for (int i = limit; i < candidates.Count; i++)
        {
            var cand = candidates[i];
            var play = cand.play;
            var afterHand = play.Ids is { Length: > 0 }
                ? hand.Where(c => !play.Ids.Contains(c.ID)).ToArray()
                : hand;
            var state = EncodeAfterPlay(view, afterHand, play);
            var outputs = RunInference(state);
            float value = outputs.Length > 0 ? outputs[0] : 0f;
            if (value > bestValue) { bestValue = value; bestIdx = i; }
        }

        var selected = candidates[bestIdx];
        bool isPass = selected.play.Ids == null || selected.play.Ids.Length == 0;
        // Logs the candidate count, the chosen play and its score, followed by the labelled scores
        // gathered above.
        Console.WriteLine($"[NeuralBot pos{view.MyPos}] {candidates.Count}c → {(isPass ? "pass" : $"{selected.play.Ids?.Length ?? 1}c r{selected.play.GameNum}")} V={bestValue:F3}" + (diag.Length > 0 ? $" [{diag}]" : ""));

        return selected.play;
    }

    private float[] EncodeAfterPlay(PdkBotView view, TCardInfoPdkF[] afterHand, PlayOutCardPdkF play)
    {
        // A pass, or a play without IDs, is sent as null so the encoder records no cards played.
        int[]? playedIds = play.Type == CardType1.Pass || play.Ids == null
            ? null
            : play.Ids.Select(id => (int)id).ToArray();
        return TrainingCollector.EncodeAfterPlay(view, _tracker, afterHand, playedIds);
    }

    /// <summary>
    /// Builds seven 52-slot planes indexed by rank index times 4 plus suit index. Plane 0 marks
    /// live hand cards (GameState 1), and plane 1 marks the IDs of the card to beat.
    /// </summary>
    private float[] EncodeState(PdkBotView view)
    {
        var state = new float[InputDim];

        foreach (var c in view.MyHand)
        {
            if (c.GameState != 1) continue;
            int rankIdx = RankToIdx(c.GameNum);
            int suitIdx = SuitToIdx(c.ID);
            if (rankIdx >= 0 && suitIdx >= 0)
                state[ChOffset(0) + rankIdx * 4 + suitIdx] = 1f;
        }

        var seen = GetSeenCardIds(view);
        foreach (int id in seen)
        {
            int rankIdx = RankToIdx(IdToGameNum(id));
            int suitIdx = SuitToIdx(id);
            if (rankIdx >= 0 && suitIdx >= 0)
                state[ChOffset(1) + rankIdx * 4 + suitIdx] = 1f;
        }

        // A count goes into suit slot 0 of rank slot count % 13, scaled by 16; 16 cards land at
        // slot 3 with 1.0, and 13 cards wrap to slot 0 with 0.8125.
        int myCount = view.MyHand.Count(c => c.GameState == 1);
        int cntRank = myCount % 13;
        state[ChOffset(2) + cntRank * 4] = myCount / (float)16;

        // ShenYuCard is read at MyPos % 3 and (MyPos + 1) % 3, so it needs an entry at both
        // indices.
        int prev = view.MyPos % 3;
        int pvRem = view.ShenYuCard[prev];
        int pvRank = pvRem % 13;
        state[ChOffset(3) + pvRank * 4] = pvRem / (float)16;

        int next = (view.MyPos + 1) % 3;
        int nxRem = view.ShenYuCard[next];
        int nxRank = nxRem % 13;
        state[ChOffset(4) + nxRank * 4] = nxRem / (float)16;

        int myPosIdx = view.MyPos % 13;
        state[ChOffset(5) + myPosIdx * 4] = 1f;

        // The rank of the card to beat is marked only when another seat played it.
        if (view.MaxPlayCard.GameNum > 0 && view.MaxPlayCard.Pos != view.MyPos)
        {
            int ppIdx = RankToIdx(view.MaxPlayCard.GameNum);
            if (ppIdx >= 0) state[ChOffset(6) + ppIdx * 4] = 1f;
        }

        return state;
    }

    /// <summary>
    /// Feeds a 1 x 364 tensor under the input name "state" and returns the first output flattened;
    /// DecidePlay reads element 0 as the value.
    /// </summary>
    private float[] RunInference(float[] input)
    {
        var tensor = new DenseTensor<float>(input, new[] { 1, InputDim });
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("state", tensor),
        };

        using var results = _session.Run(inputs);
        var t = results.First().AsTensor<float>();
        return t.ToArray();
    }

    /// <summary>
    /// Maps ranks 3 to 14 onto 0 to 11 and rank 16 onto 12; any other rank, including 15, gives -1.
    /// </summary>
    private static int RankToIdx(int gameNum) => gameNum switch
    {
        3 => 0, 4 => 1, 5 => 2, 6 => 3, 7 => 4,
        8 => 5, 9 => 6, 10 => 7, 11 => 8, 12 => 9,
        13 => 10, 14 => 11, 16 => 12,
        _ => -1
    };

    /// <summary>
    /// IDs 1-13 give suit 0 and 14-26 give suit 1, up to 40-52 for suit 3; IDs above 52 give -1.
    /// </summary>
    private static int SuitToIdx(int id)
    {
        int suitIdx = (id - 1) / NumRanks;
        return suitIdx >= 0 && suitIdx < NumSuits ? suitIdx : -1;
    }

    /// <summary>
    /// The position within a 13-ID block sets the rank: ID 14 gives r 1 and rank 14, ID 15 gives r
    /// 2 and rank 16, and ID 16 gives rank 3.
    /// </summary>
    private static int IdToGameNum(int id)
    {
        int r = (id - 1) % NumRanks + 1;
        return r == 1 ? 14 : (r == 2 ? 16 : r);
    }

    /// <summary>
    /// Only the IDs of the card to beat are collected; the set is empty when that card has no IDs.
    /// </summary>
    private HashSet<int> GetSeenCardIds(PdkBotView view)
    {
        var seen = new HashSet<int>();
        if (view.MaxPlayCard.Ids != null)
            foreach (byte id in view.MaxPlayCard.Ids)
                seen.Add(id);
        return seen;
    }

    /// <summary>
    /// Channel ch starts at ch * 52, so channel 6 starts at 312.
    /// </summary>
    private static int ChOffset(int ch) => ch * NumRanks * NumSuits;

    private void AddMultiCardCandidates(
        TCardInfoPdkF[] hand, int pos,
        List<(PlayOutCardPdkF play, int rank)> candidates)
    {
        // Only live cards (GameState 1) are grouped; each rank with two or more yields one pair
        // made of its first two cards.
        foreach (var group in hand.Where(c => c.GameState == 1)
                                  .GroupBy(c => c.GameNum)
                                  .Where(g => g.Count() >= 2))
        {
            var pair = group.Take(2).ToList();
            candidates.Add((MakePlay(pair, pos), RankToIdx(pair[0].GameNum)));
        }

        foreach (var group in hand.Where(c => c.GameState == 1)
                                  .GroupBy(c => c.GameNum)
                                  .Where(g => g.Count() >= 3))
        {
            var triple = group.Take(3).ToList();
            // The extra two cards come from other ranks only, and the triple is skipped when fewer
            // than two such cards remain.
            var remaining = hand.Where(c => c.GameState == 1 && c.GameNum != group.Key).ToList();

            if (remaining.Count >= 2)
            {
                // Prefers the lowest-ranked pair and otherwise takes the two lowest cards: triple
                // 7s with 3, 4, 9 left attach 3 and 4, while with 3, 5, 5 left they attach the 5s.
                var extraGroup = remaining.GroupBy(c => c.GameNum)
                    .Where(x => x.Count() >= 2)
                    .OrderBy(x => x.Key)
                    .FirstOrDefault();
                var pair = extraGroup != null
                    ? extraGroup.Take(2).ToList()
                    : remaining.OrderBy(c => c.GameNum).Take(2).ToList();
                candidates.Add((MakePlay(triple.Concat(pair).ToList(), pos), RankToIdx(triple[0].GameNum)));
            }
        }

        // Sequences and bombs come from PokerLogic over the whole hand, each ranked by its first
        // card.
        var shunZi = PokerLogic.GetShunZi(hand);
        if (shunZi != null)
        {
            foreach (var seq in shunZi)
            {
                var seqList = seq.ToList();
                candidates.Add((MakePlay(seqList, pos), RankToIdx(seqList[0].GameNum)));
            }
        }

        if (PokerLogic.GetPlayZhaDans(hand, out var bombs) && bombs != null)
        {
            foreach (var bomb in bombs)
            {
                var bombList = bomb.ToList();
                candidates.Add((MakePlay(bombList, pos), RankToIdx(bombList[0].GameNum)));
            }
        }
    }

    /// <summary>
    /// Takes the rank from the first card, so the list must be non-empty; IsmctsBot.InferType
    /// supplies the type.
    /// </summary>
    private static PlayOutCardPdkF MakePlay(List<TCardInfoPdkF> cards, int pos) => new()
    {
        Pos = (byte)pos,
        GameNum = cards[0].GameNum,
        Ids = cards.Select(c => c.ID).ToArray(),
        Type = IsmctsBot.InferType(cards)
    };

    /// <summary>
    /// A pass carries only the seat and type, with no IDs or rank.
    /// </summary>
    private static PlayOutCardPdkF Pass(PdkBotView v) => new()
    {
        Pos = (byte)v.MyPos,
        Type = CardType1.Pass
    };

    public void Dispose() => _session?.Dispose();
}
