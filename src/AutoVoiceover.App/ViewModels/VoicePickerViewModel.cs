/*
 * Backs a voice picker over one of two speech backends: an ElevenLabsTts instance, which offers a
 * paged search of its shared library or the account's own voices, or an AliyunTts instance, whose
 * fixed voice list is filtered locally. Each public constructor chains to the private one, which
 * gives every observable field a value, and then fills the language and gender choices for its
 * backend. Filter changes go through FilterChanged into ReloadAsync, which resets the page and
 * clears Results before LoadAsync fills it, while More advances the page and appends. Preview
 * plays a voice sample through one shared MediaPlayer, and Choose records Chosen and calls Close.
 */
using System.Collections.ObjectModel;
using AutoVoiceover.App.Localization;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Narration.Tts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Media;

namespace AutoVoiceover.App.ViewModels;

/// <summary>
/// 挑一个声音（ElevenLabs / 阿里云百炼）。
/// </summary>
public sealed partial class VoicePickerViewModel : LocalizedObservable
{
    /// <summary>
    /// Only one of tts and aliyun is assigned, depending on the public constructor used; the other
    /// stays null, and the null checks below use that to pick the backend.
    /// </summary>
    private readonly ElevenLabsTts tts;
    private readonly AliyunTts aliyun;
    private readonly string previewDir = "";
    private readonly MediaPlayer player = new();
    /// <summary>
    /// Belongs to the most recent load; starting a new load cancels the previous one so its results
    /// are not appended to the new list.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// Zero-based page index sent to the library search; reset on reload and advanced by More.
    /// </summary>
    private int page;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAccents))]
    private IReadOnlyList<Choice<string>> accents;
    [ObservableProperty] private Choice<string> language;
    [ObservableProperty] private Choice<string> accent;
    [ObservableProperty] private Choice<string> gender;
    [ObservableProperty] private Choice<string> age;
    [ObservableProperty] private Choice<string> useCase;
    [ObservableProperty] private Choice<string> descriptive;
    [ObservableProperty] private Choice<string> category;
    [ObservableProperty] private Choice<string> sort;
    [ObservableProperty] private string search = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowFilters), nameof(ShowLibraryFilters))]
    private bool showLibrary = true;
    /// <summary>
    /// While true, filter setters do not reload, so a group of assignments produces a single reload
    /// at the end.
    /// </summary>
    private bool batching;

    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private bool hasMore;
    [ObservableProperty] private string? message;
    [ObservableProperty] private TtsVoice? selected;

    public ObservableCollection<TtsVoice> Results { get; } = [];
    public TtsVoice? Chosen { get; private set; }

    /// <summary>选好之后调它。</summary>
    public Action? Close { get; set; }

    /// <summary>ElevenLabs：官方声音库 + 自己的音色</summary>
    public VoicePickerViewModel(ElevenLabsTts tts) : this(true)
    {
        this.tts = tts;
        Languages = VoiceLibraryFilters.Languages;
        Genders = VoiceLibraryFilters.Genders;
        language = Languages[0];
        gender = Genders[0];
        // Accent choices depend on the language, so they are fetched for the default language
        // before the first accent is picked.
        accents = VoiceLibraryFilters.Accents(language.Value);
        accent = accents[0];
    }

    /// <summary>阿里云百炼：官方音色</summary>
    public VoicePickerViewModel(AliyunTts aliyun, string previewDir) : this(false)
    {
        this.aliyun = aliyun;
        this.previewDir = previewDir;
        Languages =
        [
            new("zh", () => Loc.L("中文")),
            new("en", () => Loc.L("英文")),
            new("", () => Loc.L("全部语言")),
        ];
        Genders =
        [
            new("", () => Loc.L("不限性别")),
            new("female", () => Loc.L("女声")),
            new("male", () => Loc.L("男声")),
        ];
        language = Languages[0];
        gender = Genders[0];
    }

    private VoicePickerViewModel(bool showLibrary)
    {
        this.showLibrary = showLibrary;
        Languages = [];
        Genders = [];
        // 字段必须由构造器赋值（生成器读懂 [MemberNotNull]）；真正的选项等语言/后端确定后再换上
        language = gender = new("", "");
        accents = [new("", "")];
        accent = accents[0];
        age = Ages[0];
        useCase = UseCases[0];
        descriptive = Descriptives[0];
        category = Categories[0];
        sort = Sorts[0];
    }

    public bool HasSources => tts is not null;

    public IReadOnlyList<Choice<string>> Languages { get; }
    public IReadOnlyList<Choice<string>> Genders { get; }
    public IReadOnlyList<Choice<string>> Ages => VoiceLibraryFilters.Ages;
    public IReadOnlyList<Choice<string>> UseCases => VoiceLibraryFilters.UseCases;
    public IReadOnlyList<Choice<string>> Descriptives => VoiceLibraryFilters.Descriptives;
    public IReadOnlyList<Choice<string>> Categories => VoiceLibraryFilters.Categories;
    public IReadOnlyList<Choice<string>> Sorts => VoiceLibraryFilters.Sorts;

    /// <summary>
    /// The first accent entry is always present, so a count of one means no real accent choices
    /// exist and the picker can be hidden.
    /// </summary>
    public bool HasAccents => Accents.Count > 1;
    public bool ShowFilters => ShowLibrary || aliyun is not null;
    public bool ShowLibraryFilters => ShowLibrary && tts is not null;

    /// <summary>
    /// Switching language replaces the accent list and resets Accent, and batching keeps that reset
    /// from starting its own reload. The one FilterChanged call that follows, after batching is
    /// cleared, performs the single reload.
    /// </summary>
    partial void OnLanguageChanged(Choice<string> value) { if (tts is not null) { batching = true; Accents = VoiceLibraryFilters.Accents(value.Value); Accent = Accents[0]; batching = false; } FilterChanged(); }
    partial void OnAccentChanged(Choice<string> value) => FilterChanged();
    partial void OnGenderChanged(Choice<string> value) => FilterChanged();
    partial void OnAgeChanged(Choice<string> value) => FilterChanged();
    partial void OnUseCaseChanged(Choice<string> value) => FilterChanged();
    partial void OnDescriptiveChanged(Choice<string> value) => FilterChanged();
    partial void OnCategoryChanged(Choice<string> value) => FilterChanged();
    partial void OnSortChanged(Choice<string> value) => FilterChanged();
    /// <summary>
    /// Switching between the library and the account's own voices changes the data source, so it
    /// always reloads, whatever the batching flag says.
    /// </summary>
    partial void OnShowLibraryChanged(bool value) => ReloadAsync();
    private void FilterChanged() { if (!batching) ReloadAsync(); }

    [RelayCommand]
    private void ResetFilters()
    {
        // Resets every filter except Language and Search, then reloads once after batching is
        // cleared.
        batching = true;
        Accent = Accents[0];
        Gender = Genders[0];
        Age = Ages[0];
        UseCase = UseCases[0];
        Descriptive = Descriptives[0];
        Category = Categories[0];
        Sort = Sorts[0];
        batching = false;
        ReloadAsync();
    }
    [RelayCommand] private Task Reload() => ReloadAsync();

    public async Task ReloadAsync()
    {
        page = 0;
        Results.Clear();
        await LoadAsync();
    }

    [RelayCommand]
    private Task More()
    {
        // Results is not cleared, so LoadAsync appends the next page to the rows already shown.
        page++;
        return LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The old load sees the cancellation and does not touch IsLoading in its finally block.
        cts?.Cancel();
        cts = new CancellationTokenSource();
        var ct = cts.Token;
        IsLoading = true;
        Message = null;
        try
        {
            if (aliyun is not null)
            {
                var q = Search.Trim();
                // A voice's Language is a comma-separated list, and an empty filter value matches
                // everything; for example, a voice tagged "zh,en" passes when the language filter
                // is "en".
                foreach (var v in AliyunTts.Voices.Where(v =>
                    (Language.Value.Length == 0 || v.Language.Split(',').Contains(Language.Value)) &&
                    (Gender.Value.Length == 0 || v.Gender == Gender.Value) &&
                    (q.Length == 0 || v.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        v.Description.Contains(q, StringComparison.OrdinalIgnoreCase))))
                    Results.Add(v);
                HasMore = false;
            }
            else if (ShowLibrary)
            {
                // Every filter goes to the server, which also pages the results; HasMore comes
                // from its reply.
                var q = new ElevenLabsTts.LibraryQuery(Search.Trim(), Language.Value, Accent.Value, Gender.Value,
                    Age.Value, UseCase.Value, Descriptive.Value, Category.Value, Sort.Value);
                var r = await tts!.SearchLibraryAsync(q, page, ct);
                foreach (var v in r.Voices) Results.Add(v);
                HasMore = r.HasMore;
            }
            else
            {
                // The account's own voices come back as one full list, so the search text is
                // matched locally against the name or description and no paging applies.
                var voices = await tts!.MyVoicesAsync(ct);
                var q = Search.Trim();
                foreach (var v in voices.Where(v => q.Length == 0 || v.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    v.Description.Contains(q, StringComparison.OrdinalIgnoreCase)))
                    Results.Add(v);
                HasMore = false;
            }
            if (Results.Count == 0)
                Message = Loc.L("没有找到声音，换个条件试试。");
        }
        catch (OperationCanceledException) { }
        catch (TtsException e)
        {
            // For example, if More moves page from 2 to 3 and that request fails, page drops back
            // to 2.
            Message = e.Message;
            if (page > 0) page--; // 没加载上的那页，下次“加载更多”再要一次
        }
        finally
        {
            // A cancelled load skips this step, because by then a newer load has set IsLoading and
            // still owns it.
            if (!ct.IsCancellationRequested)
                IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task Preview(TtsVoice? v)
    {
        if (v is null) return;
        // Selected is set before any await, so the check below can tell whether the user clicked
        // another voice during synthesis.
        Selected = v;
        var url = v.PreviewUrl;
        // AliyunTts voices can lack a ready sample URL, so one is synthesized into previewDir.
        // This call does not use cts, so Stop and new loads do not cancel it.
        if (string.IsNullOrEmpty(url) && aliyun is not null)
        {
            // 阿里官方音色：现合一句再播
            Message = null;
            IsLoading = true;
            try { url = await aliyun.PreviewAsync(v.Id, previewDir, CancellationToken.None); }
            catch (TtsException e) { Message = e.Message; return; }
            finally { IsLoading = false; }
        }
        // Skips playback when no URL was obtained, or when a different voice was selected while
        // this preview was being synthesized.
        if (string.IsNullOrEmpty(url) || Selected != v) return;
        player.Stop();
        player.Open(new Uri(url));
        player.Play();
    }

    [RelayCommand]
    private void Choose(TtsVoice? v)
    {
        // Falls back to the current selection when the command is invoked without a parameter.
        v ??= Selected;
        if (v is null) return;
        player.Stop();
        Chosen = v;
        Close?.Invoke();
    }

    public void Stop()
    {
        // Stops any sample that is playing and cancels the load that is in progress.
        player.Stop();
        cts?.Cancel();
    }
}
