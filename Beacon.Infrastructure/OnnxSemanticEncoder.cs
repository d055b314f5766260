/*
 * Turns text into a unit-length sentence embedding using a local ONNX model and a WordPiece
 * vocabulary. Encode checks a cache, loads the session and vocabulary once under a lock,
 * tokenizes, runs the model and mean-pools its token outputs. A load failure switches the encoder
 * off for good, while a failed inference only returns null for that text.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Beacon.Core;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Beacon.Infrastructure;

public sealed class OnnxSemanticEncoder : ISemanticEncoder, IDisposable
{
    private const int MaximumTokens = 96;
    private readonly string _modelPath;
    private readonly string _vocabularyPath;
    /// <summary>
    /// Cache keys are the trimmed text compared case-insensitively; tokenization lowercases anyway,
    /// so texts that differ only in case share a vector.
    /// </summary>
    private readonly ConcurrentDictionary<string, float[]> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private InferenceSession? _session;
    private Dictionary<string, int>? _vocabulary;
    private string[] _inputNames = [];
    private bool _failed;

    public OnnxSemanticEncoder(string? modelDirectory = null)
    {
        var root = modelDirectory ?? Path.Combine(AppContext.BaseDirectory, "Models");
        _modelPath = Path.Combine(root, "minilm-l6-v2.int8.onnx");
        _vocabularyPath = Path.Combine(root, "vocab.txt");
    }

    public bool IsAvailable => !_failed && File.Exists(_modelPath) && File.Exists(_vocabularyPath);
    public bool IsLoaded => _session is not null;

    public float[]? Encode(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || _failed) return null;
        var key = text.Trim();
        if (_cache.TryGetValue(key, out var cached)) return cached;
        if (!EnsureLoaded()) return null;
        // Failures here are neither cached nor latched, so the same text is tried again on the
        // next call.
        try
        {
            var vector = Run(key);
            _cache[key] = vector;
            return vector;
        }
        catch
        {
            return null;
        }
    }

    private bool EnsureLoaded()
    {
        if (_session is not null) return true;
        if (_failed) return false;

        // Double-checked lock: the unlocked checks keep the loaded path lock-free, and repeating
        // them inside the lock stops two threads from both building a session.
        lock (_gate)
        {
            if (_session is not null) return true;
            if (_failed) return false;
            try
            {
                if (!File.Exists(_modelPath) || !File.Exists(_vocabularyPath))
                {
                    _failed = true;
                    return false;
                }

                var options = new SessionOptions();
                options.InterOpNumThreads = 1;
                options.IntraOpNumThreads = 1;
                var session = new InferenceSession(_modelPath, options);
                _inputNames = session.InputMetadata.Keys.ToArray();
                _vocabulary = LoadVocabulary(_vocabularyPath);
                // The session is set last, so a non-null session, which is tested without the
                // lock, means the input names and vocabulary are already in place.
                _session = session;
                return true;
            }
            catch
            {
                _failed = true;
                return false;
            }
        }
    }

    private static Dictionary<string, int> LoadVocabulary(string path)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        var index = 0;
        // Each line's zero-based position becomes its token id; if two lines trim to the same
        // text, the later position wins.
        foreach (var line in File.ReadLines(path)) result[line.Trim()] = index++;
        return result;
    }

    private float[] Run(string text)
    {
        var tokens = Tokenize(text);
        var length = tokens.Count;
        var ids = new DenseTensor<long>([1, length]);
        var mask = new DenseTensor<long>([1, length]);
        var type = new DenseTensor<long>([1, length]);
        for (var index = 0; index < length; index++)
        {
            ids[0, index] = tokens[index];
            mask[0, index] = 1;
            type[0, index] = 0;
        }

        var inputs = new List<NamedOnnxValue>();
        // Each model input gets a tensor chosen by its name: names containing "mask" get the mask,
        // then names containing "type" get the token types, and any other name gets the ids.
        foreach (var name in _inputNames)
            inputs.Add(NamedOnnxValue.CreateFromTensor(
                name,
                name.Contains("mask", StringComparison.OrdinalIgnoreCase) ? mask :
                name.Contains("type", StringComparison.OrdinalIgnoreCase) ? type : ids));

        using var results = _session!.Run(inputs);
        var tensor = results.First().AsTensor<float>();
        var hiddenSize = tensor.Dimensions[^1];
        var output = new float[hiddenSize];
        // Mean pooling followed by L2 normalization. For example, two tokens [1, 3] and [3, 1] sum
        // to [4, 4] and average to [2, 2]; the norm is √8 ≈ 2.83, giving [0.707, 0.707].
        for (var tokenIndex = 0; tokenIndex < length; tokenIndex++)
            for (var dimension = 0; dimension < hiddenSize; dimension++)
                output[dimension] += tensor[0, tokenIndex, dimension];
        var norm = 0d;
        for (var dimension = 0; dimension < hiddenSize; dimension++)
        {
            output[dimension] /= length;
            norm += output[dimension] * output[dimension];
        }
        norm = Math.Sqrt(norm);
        if (norm > 0)
            for (var dimension = 0; dimension < hiddenSize; dimension++)
                output[dimension] = (float)(output[dimension] / norm);
        return output;
    }

    /// <summary>
    /// Greedy longest-match WordPiece: each word is consumed from its start by the longest
    /// vocabulary entry, and later pieces carry a "##" prefix. For example, if the vocabulary holds
    /// "play" and "##ing" but not "playing", the word becomes those two ids.
    /// </summary>
    private List<long> Tokenize(string text)
    {
        var vocabulary = _vocabulary!;
        var ids = new List<long>(MaximumTokens) { vocabulary["[CLS]"] };
        foreach (var word in BasicSplit(text))
        {
            // Stopping at 95 ids leaves room for [SEP], so the total never exceeds 96 including
            // [CLS].
            if (ids.Count >= MaximumTokens - 1) break;
            var start = 0;
            var pieces = new List<long>();
            var valid = true;
            while (start < word.Length)
            {
                var end = word.Length;
                long found = -1;
                while (start < end)
                {
                    var candidate = (start == 0 ? "" : "##") + word[start..end];
                    if (vocabulary.TryGetValue(candidate, out var id))
                    {
                        found = id;
                        break;
                    }
                    end--;
                }
                // If some remainder of the word matches nothing, the whole word becomes a single
                // [UNK] instead of partial pieces.
                if (found < 0)
                {
                    valid = false;
                    break;
                }
                pieces.Add(found);
                start = end;
            }

            if (!valid)
                ids.Add(vocabulary["[UNK]"]);
            else
                foreach (var piece in pieces)
                {
                    if (ids.Count >= MaximumTokens - 1) break;
                    ids.Add(piece);
                }
        }
        ids.Add(vocabulary["[SEP]"]);
        return ids;
    }

    private static IEnumerable<string> BasicSplit(string text)
    {
        // Decomposes characters and drops nonspacing marks to strip accents, then lowercases;
        // whitespace ends a word and each punctuation or symbol character stands alone. For
        // example, "Café, OK!" yields "cafe", ",", "ok", "!".
        var normalized = new StringBuilder();
        foreach (var character in text.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                normalized.Append(char.ToLowerInvariant(character));

        var current = new StringBuilder();
        foreach (var character in normalized.ToString())
        {
            if (char.IsWhiteSpace(character))
            {
                if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
            }
            else if (char.IsPunctuation(character) || char.IsSymbol(character))
            {
                if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
                yield return character.ToString();
            }
            else current.Append(character);
        }
        if (current.Length > 0) yield return current.ToString();
    }

    /// <summary>
    /// After disposal the session is null while the failure flag stays clear, so a later Encode
    /// would load a new session.
    /// </summary>
    public void Dispose() { _session?.Dispose(); _session = null; }
}
