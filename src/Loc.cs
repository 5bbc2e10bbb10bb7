/*
 * Loads UI strings for one language by layering JSON files, serves them through an indexer that
 * WPF bindings watch, and can overlay rows fetched over HTTP. SetLanguage and
 * RefreshFromServerAsync build paths and queries from the folders and product that Initialize
 * stores, so calling them earlier uses empty values. SetLanguage replaces the whole table, while a
 * refresh writes into the current table, so a later SetLanguage drops server values. Any read or
 * parse failure leaves the existing strings as they were.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace Lanvodex;

/// <summary>
/// Lanvodex's own localization lookup — bundled language files merged over an English fallback,
/// right-to-left flow direction for RTL languages, and a live refresh from the translation backend.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();

    private static readonly HttpClient Http = new();

    private Dictionary<string, string> _strings = new();
    private string _coreLangDir = "";
    private string _appLangDir = "";
    private string _uiLanguageCode = "default-en";
    private string _product = "";
    private Loc() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    private FlowDirection _flowDirection;
    public FlowDirection FlowDirection
    {
        get => _flowDirection;
        private set { if (_flowDirection != value) { _flowDirection = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FlowDirection))); } }
    }

    /// <summary>
    /// A key with no entry comes back wrapped in brackets, so "Save" shows as "[Save]" and the gap
    /// stays visible; debug mode returns the bare key instead.
    /// </summary>
    public string this[string key] => DebugShowKeys ? key
        : _strings.TryGetValue(key, out string? s) ? s : "[" + key + "]";

    public bool DebugShowKeys { get; private set; }

    /// <summary>
    /// "Item[]" is the property name WPF watches for indexer bindings, so raising it makes every
    /// this[...] binding read its value again.
    /// </summary>
    public void ToggleDebugShowKeys() { DebugShowKeys = !DebugShowKeys; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]")); }

    public void Initialize(string coreLangDir, string appLangDir, string uiLanguageCode, string product)
    {
        _coreLangDir = coreLangDir;
        _appLangDir = appLangDir;
        _product = product;
        SetLanguage(uiLanguageCode);
    }

    public void SetLanguage(string uiLanguageCode)
    {
        _uiLanguageCode = uiLanguageCode;
        LanguageOption opt = LanguageCatalog.Resolve(uiLanguageCode);
        string fileCode = LanguageCatalog.LangFileCode(uiLanguageCode);

        // Later merges overwrite earlier ones: core English, then app English, then the core and
        // app files for the language. A key missing from fr.json therefore keeps its English text,
        // and app files win over core files.
        var merged = new Dictionary<string, string>();
        Merge(merged, Path.Combine(_coreLangDir, "en.json"));
        Merge(merged, Path.Combine(_appLangDir, "en.json"));
        if (fileCode != "en")
        {
            Merge(merged, Path.Combine(_coreLangDir, fileCode + ".json"));
            Merge(merged, Path.Combine(_appLangDir, fileCode + ".json"));
        }
        // The table is built aside and swapped in whole, so readers never see a half-merged
        // dictionary.
        _strings = merged;
        FlowDirection = opt.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    /// <summary>
    /// A missing file, a JSON null, or malformed content adds nothing; the exception is swallowed
    /// and the earlier layers stand.
    /// </summary>
    private static void Merge(Dictionary<string, string> target, string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            if (dict == null) return;
            foreach (var (k, v) in dict) target[k] = v;
        }
        catch { }
    }

    /// <summary>Pull updated translations from the Supabase backend and re-apply; bundled files
    /// remain the offline fallback.</summary>
    public async Task RefreshFromServerAsync()
    {
        try
        {
            string fileCode = LanguageCatalog.LangFileCode(_uiLanguageCode);
            // For file code "de" this gives "en,de", fetching English rows as well so they can
            // fill gaps in the same order as the bundled files.
            string langs = fileCode == "en" ? "en" : "en," + fileCode;
            string url = $"{SupabaseAuthClient.SupabaseUrl}/rest/v1/ui_translations"
                       + $"?product=in.(shared,{_product})&language=in.({langs})&select=product,language,key,value";
            using HttpRequestMessage req = new(HttpMethod.Get, url);
            req.Headers.Add("apikey", "<SUPABASE_PUBLISHABLE_KEY>");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "<SUPABASE_PUBLISHABLE_KEY>");
            HttpResponseMessage resp = await Http.SendAsync(req);
            // A failed status leaves the current strings untouched.
            if (!resp.IsSuccessStatusCode) return;

            string body = await resp.Content.ReadAsStringAsync();
            // The language changed while the call was out: these rows are for the previous one.
            if (LanguageCatalog.LangFileCode(_uiLanguageCode) != fileCode) return;
            using JsonDocument doc = JsonDocument.Parse(body);
            // A row lacking any of the four properties throws here, before anything is applied, so
            // the catch abandons the whole refresh.
            var rows = doc.RootElement.EnumerateArray().Select(r => (
                Product: r.GetProperty("product").GetString() ?? "",
                Language: r.GetProperty("language").GetString() ?? "",
                Key: r.GetProperty("key").GetString() ?? "",
                Value: r.GetProperty("value").GetString() ?? "")).ToList();

            void Apply(string product, string language)
            {
                foreach (var row in rows)
                    if (row.Product == product && row.Language == language)
                        _strings[row.Key] = row.Value;
            }
            // Same precedence as SetLanguage: shared before product, English before the chosen
            // language, each later call overwriting earlier keys.
            Apply("shared", "en"); Apply(_product, "en");
            if (fileCode != "en") { Apply("shared", fileCode); Apply(_product, fileCode); }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
        catch { }
    }
}
