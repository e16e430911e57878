using System.Globalization;
using AutoVoiceover.App.Localization;
using AutoVoiceover.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using AutoVoiceover.Core.Narration;

namespace AutoVoiceover.App.ViewModels;

/// <summary>
/// One editable row of the narration script: the line plus its effective tone, kept
/// as observable state for the list. Text edits commit through <see cref="CommitText"/>.
/// </summary>
public sealed partial class NarrationLineRow : LocalizedObservable
{
    private NarrationLine line;
    private readonly Action<NarrationLineRow> changed;

    [ObservableProperty] private string text;
    [ObservableProperty] private string startText;
    [ObservableProperty] private Choice<NarrationTone> tone;
    [ObservableProperty] private bool isPlaying;

    /// <summary>The text/tone/start changed since it was last voiced.</summary>
    [ObservableProperty] private bool needsVoicing = true;

    public NarrationLineRow(NarrationLine line, Action<NarrationLineRow> changed)
    {
        this.line = line;
        this.changed = changed;
        text = line.Text;
        startText = FormatTime(line.Start);
        // First throws if the line's effective tone is not in NarrationTones.All.
        tone = ToneChoices.First(c => c.Value == line.EffectiveTone);
    }

    public static IReadOnlyList<Choice<NarrationTone>> ToneChoices { get; } =
        NarrationTones.All.Select(t => new Choice<NarrationTone>(t, () => NarrationTones.DisplayName(t))).ToList();

    public NarrationLine Line => line;
    public int Id => line.Id;

    public string TimeRange => FormatTime(line.Start) + " → " + FormatTime(line.End);

    public string Limits => Loc.Lf("最多 {0} 字 · 最晚 {1}", line.MaxChars, FormatTime(line.Limit));

    /// <summary>True when the line carries unresolved problems.</summary>
    public bool HasProblems => line.Problems.Count > 0;

    public string ProblemsText => string.Join("；", line.Problems);

    public int CharCount => NarrationSpeech.CountChars(Text);

    public bool IsOverLength => CharCount > line.MaxChars;

    partial void OnTextChanged(string value)
    {
        OnPropertyChanged(nameof(CharCount));
        OnPropertyChanged(nameof(IsOverLength));
    }

    partial void OnToneChanged(Choice<NarrationTone> value)
    {
        // Picking the tone already in effect records no override and does not mark the row for
        // voicing.
        if (value.Value == line.EffectiveTone) return;
        line = line with { ToneOverride = value.Value };
        Touch();
    }

    /// <summary>Commit an edited text back to the model.</summary>
    public void CommitText()
    {
        var trimmed = Text.Trim();
        // Edits that differ only in surrounding whitespace leave the model untouched.
        if (trimmed == line.Text) return;
        line = line with
        {
            Text = trimmed,
            Problems = Array.Empty<string>(),
            // Re-estimate the end from the new text, capped at the line's limit.
            End = Math.Min(line.Start + NarrationSpeech.EstimateSeconds(trimmed) + 0.3, line.Limit)
        };
        Text = trimmed;
        Touch();
    }

    /// <summary>Replace the line text wholesale.</summary>
    public void ReplaceText(string text)
    {
        // Unlike CommitText, the text is stored untrimmed and End is not re-estimated.
        line = line with { Text = text, Problems = Array.Empty<string>() };
        Text = text;
        Touch();
    }

    /// <summary>
    /// Edit the line's start time. The end and the latest-end limit shift with the start,
    /// the limit staying at least half a second past it. Unparsable or negative input
    /// restores the shown start.
    /// </summary>
    public void CommitStart()
    {
        if (!TryParseTime(StartText, out var seconds) || seconds < 0)
        {
            StartText = FormatTime(line.Start);
            return;
        }

        // Rounded to hundredths; moves under 0.005 s count as no change.
        seconds = Math.Round(seconds, 2);
        if (Math.Abs(seconds - line.Start) < 0.005)
        {
            return;
        }
        var delta = seconds - line.Start;
        line = line with
        {
            Start = seconds,
            Limit = Math.Max(seconds + 0.5, line.Limit + delta),
            End = line.End + delta
        };
        StartText = FormatTime(seconds);
        Touch();
    }

    /// <summary>Adopt a voiced result and clear the voicing flag.</summary>
    public void ApplyVoiced(NarrationLine voiced)
    {
        line = voiced;
        NeedsVoicing = false;
        OnPropertyChanged(nameof(TimeRange));
        OnPropertyChanged(nameof(HasProblems));
        OnPropertyChanged(nameof(ProblemsText));
    }

    private void Touch()
    {
        NeedsVoicing = true;
        OnPropertyChanged(nameof(TimeRange));
        OnPropertyChanged(nameof(Limits));
        OnPropertyChanged(nameof(HasProblems));
        OnPropertyChanged(nameof(ProblemsText));
        // The callback runs last, after the flag and bindings reflect the new line.
        changed(this);
    }

    /// <summary>mm:ss.f (h:mm:ss.f past an hour) for a second count.</summary>
    public static string FormatTime(double seconds)
    {
        // Negative values show as zero; 75.25 → "01:15.2", 3725 → "1:02:05.0".
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return t.TotalHours >= 1
            ? t.ToString(@"h\:mm\:ss\.f", CultureInfo.InvariantCulture)
            : t.ToString(@"mm\:ss\.f", CultureInfo.InvariantCulture);
    }

    /// <summary>Parse m:ss[.f] / h:mm:ss[.f] / plain seconds back to seconds.</summary>
    public static bool TryParseTime(string s, out double seconds)
    {
        seconds = 0;
        // Accepts a full-width colon as a separator.
        s = s.Trim().Replace('：', ':');
        // A bare number is read as seconds, e.g. "90" → 90; negatives pass here and are left to
        // the caller.
        if (double.TryParse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture, out seconds))
        {
            return true;
        }

        var parts = s.Split(':');
        if (parts.Length is < 2 or > 3)
        {
            return false;
        }

        double total = 0;
        foreach (var part in parts)
        {
            if (!double.TryParse(part, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var n) || n < 0)
            {
                return false;
            }

            // Fields are not range-checked: "1:02:03.5" → (1·60 + 2)·60 + 3.5 = 3723.5, and "1:75"
            // → 135.
            total = total * 60 + n;
        }

        seconds = total;
        return true;
    }
}
