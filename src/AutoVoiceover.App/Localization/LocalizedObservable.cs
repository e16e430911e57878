using AutoVoiceover.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AutoVoiceover.App.Localization;

/// <summary>
/// A view model whose every text is re-read when the interface language changes. Instances are held
/// weakly, so the hundreds made for script rows are not kept alive by the subscription.
/// </summary>
public abstract class LocalizedObservable : ObservableObject
{
    private static readonly List<WeakReference<LocalizedObservable>> Live = [];

    /// <summary>
    /// Subscribed once, by a static handler, so the event keeps no instance alive.
    /// </summary>
    static LocalizedObservable() => LanguageService.Changed += RaiseAll;

    protected LocalizedObservable()
    {
        lock (Live)
        {
            // Rows come and go with every script; drop the collected ones now and then.
            if (Live.Count % 256 == 255) Live.RemoveAll(w => !w.TryGetTarget(out _));
            Live.Add(new WeakReference<LocalizedObservable>(this));
        }
    }

    /// <summary>Called after every property was announced changed in the new language.</summary>
    protected virtual void OnLanguageChanged() { }

    private static void RaiseAll()
    {
        List<LocalizedObservable> alive;
        lock (Live)
        {
            Live.RemoveAll(w => !w.TryGetTarget(out _));
            // Strong references are taken under the lock. The events are raised outside it, from
            // this copy, so listeners never run while holding Live.
            alive = Live.Select(w => w.TryGetTarget(out var o) ? o : null).OfType<LocalizedObservable>().ToList();
        }
        foreach (var o in alive)
        {
            // An empty property name tells WPF bindings that every property changed, so all texts
            // re-read in the new language.
            o.OnPropertyChanged(string.Empty);
            o.OnLanguageChanged();
        }
    }
}

/// <summary>One option of a picker: its value and a label read in the current language.</summary>
public sealed class Choice<T> : LocalizedObservable
{
    private readonly Func<string> label;

    public Choice(T value, Func<string> label)
    {
        Value = value;
        this.label = label;
    }

    /// <summary>A label that is the same in every language (a brand name).</summary>
    public Choice(T value, string label) : this(value, () => label) { }

    public T Value { get; }

    /// <summary>
    /// Evaluated on every read, so the label follows the current language.
    /// </summary>
    public string Label => label();

    public override string ToString() => Label;
}
