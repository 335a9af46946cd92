/*
 * Decides whether UI text looks like a consequential action such as paying, sending or deleting.
 * RiskMatcher holds the active word list as an immutable RiskLexicon that is swapped under a lock.
 * ConfigureFromEnvironment builds a lexicon from a word file, a comma-separated variable, a named
 * profile or the built-in list, logs its source and size, and installs it. RiskLexicon normalizes
 * the terms once, sorts them into word, phrase and CJK/Hangul buckets, and matches text against
 * each bucket with its own rule.
 */
using System.Text;
using System.Globalization;

namespace Pridavio.Contracts;

/// <summary>
/// Text-risk matching. The built-in word list can be replaced via the PRIDAVIO_RISK_WORDS*
/// environment variables or the payment profile.
/// </summary>
public static class RiskMatcher
{
    public const string WordsEnvironmentVariable = "PRIDAVIO_RISK_WORDS";
    public const string WordsFileEnvironmentVariable = "PRIDAVIO_RISK_WORDS_FILE";
    public const string ProfileEnvironmentVariable = "PRIDAVIO_RISK_PROFILE";
    public const string PaymentProfileName = "payment";
    internal const string DefaultSource = "default";
    internal const string FileSource = "file";
    internal const string EnvironmentSource = "env";
    internal const string PaymentSource = "profile:payment";

    /// <summary>
    /// Built-in terms, also used whenever a configured source is empty, unreadable or unrecognized.
    /// </summary>
    internal static readonly string[] DefaultTerms =
    [
        "purchase", "pay", "payment", "checkout", "order", "buy", "delete", "remove",
        "submit", "send", "transfer", "confirm", "submit order", "place order",
        "send money", "결제", "구매", "주문", "송금", "전송", "삭제", "확인", "보내기", "제출",
        "削除", "消去", "購入", "支払い", "決済", "注文", "送信", "送金", "確認", "転送", "删除", "移除",
        "购买", "付款", "支付", "结账", "订单", "发送", "转账", "确认", "提交", "刪除", "購買", "結帳",
        "訂單", "發送", "轉帳", "eliminar", "borrar", "apagar", "comprar", "pagar", "pago",
        "pedido", "enviar", "transferir", "confirmar", "enviar pedido", "supprimer",
        "acheter", "payer", "paiement", "commander", "envoyer", "transferer",
        "transférer", "confirmer", "löschen", "entfernen", "kaufen", "zahlen",
        "zahlung", "bestellen", "senden", "überweisen", "bestätigen", "excluir",
        "pagamento", "elimina", "eliminare", "cancella", "acquista", "pagare",
        "invia", "trasferisci", "conferma", "удалить", "купить", "оплатить", "оплата",
        "заказ", "отправить", "перевод", "подтвердить"
    ];

    /// <summary>
    /// Used only when the profile variable names this profile and no word file or word list
    /// variable takes precedence.
    /// </summary>
    internal static readonly string[] PaymentProfileTerms =
    [
        "결제", "구매", "주문", "송금", "이체", "충전", "과금", "월렛", "지갑", "카드 등록",
        "카드등록", "결제수단", "구독", "유료", "환불", "pay", "payment", "purchase",
        "buy", "checkout", "order", "billing", "subscribe", "subscription", "wallet",
        "charge", "transfer", "invoice", "refund", "send money"
    ];

    private static readonly object Gate = new();
    /// <summary>
    /// Starts with the built-in list, so matching works before ConfigureFromEnvironment runs; this
    /// first lexicon is not logged.
    /// </summary>
    private static RiskLexicon _current = RiskLexicon.FromTerms(DefaultSource, DefaultTerms);

    /// <summary>Keyword match over the given fields.</summary>
    public static bool IsRisky(params string[] fields) => Current.IsRisky(fields);

    /// <summary>Structural match on the control first, then the keyword match over the fields.</summary>
    public static bool IsRisky(RiskControlHint? control, params string?[] fields) =>
        RiskStructural.Matches(control) || Current.IsRisky(fields);

    /// <summary>
    /// Each call reads the current lexicon once, so a concurrent Install affects only later calls.
    /// </summary>
    public static bool ContainsRisk(string text) => Current.ContainsRisk(text);

    /// <summary>
    /// Reads the real process environment and writes its messages to standard error. Calling it
    /// again picks up changed variables.
    /// </summary>
    public static void ConfigureFromEnvironment()
    {
        Install(Load(Environment.GetEnvironmentVariable, Console.Error, ReadUtf8));
    }

    /// <summary>
    /// A non-blank file path wins even when its file fails. Next comes the word list variable if it
    /// exists at all, then the profile, then the built-in list. Every branch returns through
    /// Finish, so exactly one source line is logged.
    /// </summary>
    internal static RiskLexicon Load(
        Func<string, string?> environment,
        TextWriter log,
        Func<string, string>? readAllText = null)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(log);
        readAllText ??= ReadUtf8;

        var filePath = environment(WordsFileEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            try
            {
                // Only the error kinds in IsConfigReadError fall back to the defaults. Invalid
                // UTF-8 is among them, because the decoder's exception derives from
                // ArgumentException. Any other exception propagates out of Load.
                var fileTerms = ParseWordFile(readAllText(filePath.Trim()));
                if (fileTerms.Count > 0)
                {
                    return Finish(log, FileSource, fileTerms);
                }

                // A file with only blank or comment lines also falls back, and the other variables
                // are not consulted.
                Warn(log, $"{WordsFileEnvironmentVariable} is empty; using the built-in default risk list");
                return Finish(log, DefaultSource, DefaultTerms);
            }
            catch (Exception ex) when (IsConfigReadError(ex))
            {
                Warn(log, $"{WordsFileEnvironmentVariable} could not be read; using the built-in default risk list");
                return Finish(log, DefaultSource, DefaultTerms);
            }
        }

        var csv = environment(WordsEnvironmentVariable);
        // Only an absent variable skips this branch. A value that is set but holds no terms, such
        // as "" or " , ", falls back to the built-in list with a warning.
        if (csv is not null)
        {
            var csvTerms = ParseCommaSeparated(csv);
            if (csvTerms.Count > 0)
            {
                return Finish(log, EnvironmentSource, csvTerms);
            }

            Warn(log, $"{WordsEnvironmentVariable} is empty; using the built-in default risk list");
            return Finish(log, DefaultSource, DefaultTerms);
        }

        var profile = environment(ProfileEnvironmentVariable);
        // A blank profile counts as unset. The name match ignores case and surrounding whitespace,
        // so " Payment " selects the payment terms.
        if (!string.IsNullOrWhiteSpace(profile))
        {
            if (profile.Trim().Equals(PaymentProfileName, StringComparison.OrdinalIgnoreCase))
            {
                return Finish(log, PaymentSource, PaymentProfileTerms);
            }

            Warn(log, $"{ProfileEnvironmentVariable} is not recognized; using the built-in default risk list");
            return Finish(log, DefaultSource, DefaultTerms);
        }

        return Finish(log, DefaultSource, DefaultTerms);
    }

    internal static void Install(RiskLexicon lexicon)
    {
        ArgumentNullException.ThrowIfNull(lexicon);
        // The lexicon is immutable, so swapping the reference under the same lock that Current
        // uses means readers see either the old list or the new one whole.
        lock (Gate)
        {
            _current = lexicon;
        }
    }

    internal static List<string> ParseCommaSeparated(string text)
    {
        // For example, "pay, Pay ,send  money" gives "pay" and "send money", because the second
        // "Pay" is a duplicate when case is ignored.
        return NormalizeTerms(text.Split(','));
    }

    internal static List<string> ParseWordFile(string text)
    {
        var lines = new List<string>();
        // Splits on '\n' only; a trailing '\r' from CRLF files is removed later by trimming.
        // Everything from '#' to the end of the line is dropped, so "pay # card" keeps "pay".
        foreach (var raw in text.Split('\n'))
        {
            var line = raw;
            var hash = line.IndexOf('#');
            if (hash >= 0)
            {
                line = line[..hash];
            }

            lines.Add(line);
        }

        return NormalizeTerms(lines);
    }

    private static RiskLexicon Current
    {
        get
        {
            lock (Gate)
            {
                return _current;
            }
        }
    }

    private static RiskLexicon Finish(TextWriter log, string source, IReadOnlyList<string> terms)
    {
        var lexicon = RiskLexicon.FromTerms(source, terms);
        log.WriteLine($"[pridavio] safety risk words: source={source} count={lexicon.Count.ToString(CultureInfo.InvariantCulture)}");
        return lexicon;
    }

    private static void Warn(TextWriter log, string message) => log.WriteLine($"[pridavio] warning: {message}");

    private static string ReadUtf8(string path) => File.ReadAllText(path, Utf8);

    private static bool IsConfigReadError(Exception ex)
    {
        return ex is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or NotSupportedException
            or System.Security.SecurityException;
    }

    /// <summary>
    /// throwOnInvalidBytes makes malformed byte sequences fail the read instead of being replaced.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true);

    /// <summary>
    /// Each term is cleaned and blank results are skipped. Duplicates are dropped ignoring case,
    /// keeping the first spelling and the original order.
    /// </summary>
    private static List<string> NormalizeTerms(IEnumerable<string> raw)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in raw)
        {
            var term = CollapseWhitespace(item);
            if (term.Length == 0 || !seen.Add(term))
            {
                continue;
            }

            result.Add(term);
        }

        return result;
    }

    private static string CollapseWhitespace(string value)
    {
        // Removes byte order marks anywhere in the value, trims it, then collapses each internal
        // whitespace run to one space, so "submit \t order" becomes "submit order".
        var trimmed = value.Replace("\uFEFF", "").Trim();
        if (trimmed.Length == 0 || !HasWhitespace(trimmed))
        {
            return trimmed;
        }
        return string.Join(' ', trimmed.Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
    }

    private static bool HasWhitespace(string value)
    {
        foreach (var ch in value)
        {
            if (char.IsWhiteSpace(ch))
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// Immutable, normalized term set split by matching rule; instances are created only through
/// FromTerms.
/// </summary>
internal sealed class RiskLexicon
{
    /// <summary>
    /// Single words are matched whole and ignoring case. Multi-word phrases allow any separators
    /// between their words. Terms containing Hangul, kana or CJK characters are matched as plain
    /// substrings.
    /// </summary>
    private readonly string[] _boundaryWords;
    private readonly string[] _boundaryPhrases;
    private readonly string[] _scriptPhrases;

    private RiskLexicon(
        string source,
        string[] terms,
        string[] boundaryWords,
        string[] boundaryPhrases,
        string[] scriptPhrases)
    {
        Source = source;
        Terms = terms;
        _boundaryWords = boundaryWords;
        _boundaryPhrases = boundaryPhrases;
        _scriptPhrases = scriptPhrases;
    }

    public string Source { get; }
    public IReadOnlyList<string> Terms { get; }
    public int Count => Terms.Count;

    /// <summary>
    /// Terms get the same normalization as input text and are deduplicated ignoring case, so Count
    /// can be lower than the input length. A character from the CJK/Hangul ranges sends a term to
    /// the script bucket even if it has spaces; otherwise, a space makes it a phrase. For example,
    /// "pay" is a word and "send money" is a phrase.
    /// </summary>
    public static RiskLexicon FromTerms(string source, IReadOnlyList<string> terms)
    {
        var normalized = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var boundaryWords = new List<string>();
        var boundaryPhrases = new List<string>();
        var scriptPhrases = new List<string>();
        foreach (var term in terms)
        {
            var value = NormalizeForMatch(term);
            if (value.Length == 0 || !seen.Add(value))
            {
                continue;
            }

            normalized.Add(value);
            if (ContainsIdeographicOrHangul(value))
            {
                scriptPhrases.Add(value);
            }
            else if (value.Contains(' '))
            {
                boundaryPhrases.Add(value);
            }
            else
            {
                boundaryWords.Add(value);
            }
        }

        return new RiskLexicon(
            source,
            normalized.ToArray(),
            boundaryWords.ToArray(),
            boundaryPhrases.ToArray(),
            scriptPhrases.ToArray());
    }


    /// <summary>
    /// Null or whitespace fields are skipped, and the first matching field ends the scan. An empty
    /// argument list returns false.
    /// </summary>
    public bool IsRisky(params string?[] fields)
    {
        foreach (var field in fields)
        {
            if (!string.IsNullOrWhiteSpace(field) && ContainsRisk(field))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any hit returns true, so the bucket order only changes how soon a match is found.
    /// </summary>
    public bool ContainsRisk(string text)
    {
        text = NormalizeForMatch(text);
        if (text.Length == 0)
        {
            return false;
        }

        foreach (var phrase in _boundaryPhrases)
        {
            if (ContainsEnglishPhrase(text, phrase))
            {
                return true;
            }
        }

        foreach (var word in _boundaryWords)
        {
            if (ContainsWholeWord(text, word))
            {
                return true;
            }
        }

        foreach (var phrase in _scriptPhrases)
        {
            if (ContainsScriptPhrase(text, phrase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Recomposes the text to NFC, so a base letter plus a combining mark equals its precomposed
    /// form. It then drops zero-width space, non-joiner, joiner and BOM so they cannot split a
    /// word, and collapses whitespace.
    /// </summary>
    internal static string NormalizeForMatch(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        var normalized = value.Normalize(NormalizationForm.FormC);
        var sb = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (ch is '\u200B' or '\u200C' or '\u200D' or '\uFEFF')
            {
                continue;
            }

            sb.Append(ch);
        }

        return Collapse(sb.ToString());
    }

    private static string Collapse(string value)
    {
        // Same trim and collapse as RiskMatcher.CollapseWhitespace: "a \n b" becomes "a b".
        var trimmed = value.Replace("\uFEFF", "").Trim();
        if (trimmed.Length == 0)
        {
            return trimmed;
        }

        foreach (var ch in trimmed)
        {
            if (char.IsWhiteSpace(ch))
            {
                return string.Join(' ', trimmed.Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
            }
        }

        return trimmed;
    }

    /// <summary>
    /// Checks each UTF-16 char against the Hangul syllable and jamo blocks, hiragana and katakana,
    /// and the CJK unified and compatibility ideographs. Characters beyond the Basic Multilingual
    /// Plane arrive as surrogates and match none of these ranges.
    /// </summary>
    private static bool ContainsIdeographicOrHangul(string text)
    {
        foreach (var ch in text)
        {
            var c = (int)ch;
            if (c is >= 0xAC00 and <= 0xD7A3
                or >= 0xD7B0 and <= 0xD7FF
                or >= 0x3040 and <= 0x30FF
                or >= 0x4E00 and <= 0x9FFF
                or >= 0x3400 and <= 0x4DBF
                or >= 0x3130 and <= 0x318F
                or >= 0x1100 and <= 0x11FF
                or >= 0xA960 and <= 0xA97F
                or >= 0xF900 and <= 0xFAFF)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matching is ordinal with no word-boundary check, so a term also matches inside a longer run
    /// of characters.
    /// </summary>
    private static bool ContainsScriptPhrase(string text, string phrase)
    {
        var parts = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return false;
        }

        if (parts.Length == 1)
        {
            return text.Contains(parts[0], StringComparison.Ordinal);
        }

        var start = 0;
        while (start < text.Length)
        {
            var first = text.IndexOf(parts[0], start, StringComparison.Ordinal);
            if (first < 0)
            {
                return false;
            }

            var cursor = first + parts[0].Length;
            var matched = true;
            // Each later part needs at least one whitespace character before it, so a spaced term
            // does not match the same characters written without a space.
            for (var i = 1; i < parts.Length; i++)
            {
                if (cursor >= text.Length || !char.IsWhiteSpace(text[cursor]))
                {
                    matched = false;
                    break;
                }

                while (cursor < text.Length && char.IsWhiteSpace(text[cursor]))
                {
                    cursor++;
                }

                if (!text.AsSpan(cursor).StartsWith(parts[i], StringComparison.Ordinal))
                {
                    matched = false;
                    break;
                }

                cursor += parts[i].Length;
            }

            if (matched)
            {
                return true;
            }

            // After a failed attempt, the search resumes one char past the last start of the first
            // part, so overlapping candidates are still tried.
            start = first + 1;
        }

        return false;
    }

    /// <summary>
    /// The first part must be a whole word, and later parts may follow any run of non-word
    /// characters. So "place order" matches "Place-Order" or "place, order", but not "placeorder"
    /// or "place orders".
    /// </summary>
    private static bool ContainsEnglishPhrase(string text, string phrase)
    {
        var parts = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return false;
        }

        var start = 0;
        while (start < text.Length)
        {
            var first = IndexOfWholeWord(text, parts[0], start);
            if (first < 0)
            {
                return false;
            }

            var cursor = first + parts[0].Length;
            var matched = true;
            for (var i = 1; i < parts.Length; i++)
            {
                cursor = SkipSeparators(text, cursor);
                if (cursor >= text.Length || !StartsWithWholeWord(text, cursor, parts[i]))
                {
                    matched = false;
                    break;
                }

                cursor += parts[i].Length;
            }

            if (matched)
            {
                return true;
            }

            start = first + 1;
        }

        return false;
    }

    private static bool ContainsWholeWord(string text, string word) =>
        IndexOfWholeWord(text, word, 0) >= 0;

    private static int IndexOfWholeWord(string text, string word, int start)
    {
        var offset = start;
        while (offset < text.Length)
        {
            // Example: "pay" in "paypal, pay now" first hits index 0, fails the right boundary at
            // 'p', and is then found at index 8.
            var index = text.IndexOf(word, offset, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return -1;
            }

            if (IsBounded(text, index, word.Length))
            {
                return index;
            }

            offset = index + 1;
        }

        return -1;
    }

    private static bool StartsWithWholeWord(string text, int index, string word)
    {
        if (index + word.Length > text.Length)
        {
            return false;
        }

        if (!text.AsSpan(index, word.Length).Equals(word, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return IsBounded(text, index, word.Length);
    }

    private static int SkipSeparators(string text, int index)
    {
        // Spaces and punctuation are both skipped; anything other than a letter, digit or
        // underscore counts as a separator.
        while (index < text.Length && !IsWordChar(text[index]))
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// A match is bounded when the chars just outside it are absent or are non-word chars. Because
    /// '_' counts as a word char, "pay_now" does not contain the word "pay".
    /// </summary>
    private static bool IsBounded(string text, int start, int length)
    {
        var left = start == 0 || !IsWordChar(text[start - 1]);
        var end = start + length;
        var right = end >= text.Length || !IsWordChar(text[end]);
        return left && right;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}
