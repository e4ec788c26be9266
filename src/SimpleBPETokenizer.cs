/*
 * Turns text into fixed-length arrays of integer token ids in a CLIP byte-pair-encoding style, for
 * a text encoder. Load must run first: it fills the vocabulary and the merge-rank table from files
 * and sets IsReady. Encode lowercases and splits the text and passes each word through Bpe, which
 * merges adjacent symbols by rank and caches the result per word. It then maps the pieces to ids
 * between start and end markers and pads or truncates the result.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
public class SimpleBPETokenizer
{
    /// <summary>
    /// Vocabulary read from the JSON file, mapping each piece string to its token id.
    /// </summary>
    private Dictionary<string, int> encoder;
    /// <summary>
    /// Maps a merge rule "a b" to its priority; a lower value merges earlier.
    /// </summary>
    private Dictionary<string, int> bpeRanks;

    public bool IsReady { get; private set; }
    
    // --- CONSTANTES CLIP ---
    public int StartToken { get; private set; } = 49406;
    public int EndToken { get; private set; } = 49407;
    public void Load(string vocabPath, string mergesPath)
    {
        try
        {
            string vocabJson = File.ReadAllText(vocabPath);
            encoder = JsonConvert.DeserializeObject<Dictionary<string, int>>(vocabJson);
            string[] merges = File.ReadAllLines(mergesPath);
            bpeRanks = new Dictionary<string, int>();
            // A leading # line is skipped; ranks still come from the line index, which keeps their
            // order.
            int startIdx = merges[0].StartsWith("#") ? 1 : 0;
            for (int i = startIdx; i < merges.Length; i++)
            {
                string line = merges[i].Trim();
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A duplicate rule keeps the later, higher rank.
                bpeRanks[line] = i;
            }
            // Reached only when both files were read, so a failed load leaves IsReady false.
            IsReady = true;
            Debug.Log($"Tokenizer chargé : {encoder.Count} mots, {bpeRanks.Count} règles de fusion.");
        }
        catch (System.Exception e) { Debug.LogError("Erreur lors du chargement du Tokenizer : " + e.Message); }
    }
    public int[] Encode(string text, int maxSequenceLength = 77)
    {
        // When not ready, returns all padding, which the masker's attention mask turns into all
        // zeros.
        if (!IsReady) { Debug.LogError("Tokenizer non initialisé !"); return new int[maxSequenceLength]; }
        text = text.ToLowerInvariant().Trim();
        // Splits the text into runs of letters, digits or underscores and into single punctuation
        // marks: "red car!" gives red, car and !.
        var matches = Regex.Matches(text, @"\w+|[^\w\s]");
        List<string> bpeTokens = new List<string>();
        foreach (Match m in matches)
        {
            string word = m.Value;
            // Application de l'algorithme BPE
            bpeTokens.AddRange(Bpe(word));
        }
        List<int> ids = new List<int>();
        ids.Add(StartToken);

        foreach (var token in bpeTokens)
        {
            // Le tokenizer CLIP utilise le suffixe </w> pour marquer la fin d'un mot : Bpe le
            // porte déjà sur le dernier sous-token de chaque mot.
            // Tokens missing from the vocabulary are silently dropped.
            if (encoder.ContainsKey(token)) ids.Add(encoder[token]);
        }

        ids.Add(EndToken);

    int[] result = new int[maxSequenceLength];
        // Longer input is truncated, keeping EndToken in the last slot.
        for (int i = 0; i < maxSequenceLength; i++)
        {
            if (i < ids.Count) result[i] = ids[i];
            else result[i] = 0; // Padding
        }
        if (ids.Count > maxSequenceLength) result[maxSequenceLength - 1] = EndToken;

        return result;
    }

    private List<string> Bpe(string token)
    {
        // Cached words are stored as space-joined pieces and split back into a fresh list.
        if (cache.ContainsKey(token))
        {
            return new List<string>(cache[token].Split(' '));
        }

        // Préparation initiale de l'algorithme BPE
        List<string> word = new List<string>();
        
        foreach (char c in token)
        {
            word.Add(c.ToString());
        }
        // Comme CLIP : la fin de mot </w> est collée au dernier caractère, avant les fusions.
        word[word.Count - 1] += "</w>";
        
        // A one-character word has no pairs and returns here without being cached.
        HashSet<string> pairs = GetPairs(word);
        
        if (pairs.Count == 0)
        {
            return word; // Retourne le mot en l'état si pas de paires (mot d'une lettre)
        }

        while (true)
        {
            string bigram = null;
            int minRank = int.MaxValue;

            // Picks the known pair with the lowest rank; pairs missing from the merge table are
            // ignored.
            foreach (var pair in pairs)
            {
                if (bpeRanks.TryGetValue(pair, out int rank))
                {
                    if (rank < minRank)
                    {
                        minRank = rank;
                        bigram = pair;
                    }
                }
            }

            // No adjacent pair has a merge rule, so the word is final.
            if (bigram == null)
            {
                break;
            }

            string[] parts = bigram.Split(' ');
            string first = parts[0];
            string second = parts[1];
            
            List<string> newWord = new List<string>();
            int i = 0;
            
            // Rebuilds the word from left to right, merging each non-overlapping first-then-second
            // occurrence: with the rule "a t</w>", [c, a, t</w>] becomes [c, at</w>].
            while (i < word.Count)
            {
                int j = word.IndexOf(first, i);
                if (j == -1)
                {
                    for (int k = i; k < word.Count; k++)
                        newWord.Add(word[k]);
                    break;
                }
                
                for (int k = i; k < j; k++)
                    newWord.Add(word[k]);
                i = j;

                if (i < word.Count - 1 && word[i] == first && word[i + 1] == second)
                {
                    newWord.Add(first + second);
                    i += 2;
                }
                else
                {
                    newWord.Add(word[i]);
                    i++;
                }
            }

            word = newWord;
            
            // With one piece left, no pairs remain.
            if (word.Count == 1)
                break;
                
            pairs = GetPairs(word);
        }
        string result = string.Join(" ", word);
        // The cache key is the raw word, so later calls for it skip the merge loop.
        cache[token] = result;
         return word; 
    }

    /// <summary>
    /// Forms adjacent pairs in the same space-joined form as the merge lines, and the set drops
    /// repeats.
    /// </summary>
    private HashSet<string> GetPairs(List<string> word)
    {
        var pairs = new HashSet<string>();
        for (int i = 0; i < word.Count - 1; i++)
        {
            pairs.Add(word[i] + " " + word[i + 1]);
        }
        return pairs;
    }
    private Dictionary<string, string> cache = new Dictionary<string, string>();
}
