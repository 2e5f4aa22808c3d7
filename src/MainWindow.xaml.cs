/*
 * Drives a single audio-editing window. A file chosen by dialog or drag and drop is probed for its
 * duration and sample rate, drawn as a peak waveform, and trimmed either by typing times or by
 * dragging handles on the waveform. Export turns the trim range and the checked options into one
 * ffmpeg audio filter chain and runs it through FFMpegCore, where the bitrate and several options
 * depend on a license check against a file in the roaming app-data folder. Language and theme
 * choices are stored as small files in that folder, and the constructor loads them before the UI
 * is translated and themed. A background request compares a published version string with the
 * built-in one and shows an update banner if the published one is newer.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using FFMpegCore;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AudioEditorWPF;

public partial class MainWindow : Window
{
    /// <summary>
    /// Parsed with Version.TryParse and compared with the remote version in CheckForUpdateAsync, so
    /// it must stay a dotted numeric string; ApplyLanguage also shows it as "v" plus this value.
    /// </summary>
    private const string AppVersion = "1.2.8";
    /// <summary>
    /// Folder name under the roaming ApplicationData directory. The license file, lang.dat,
    /// settings.dat and an optional ffmpeg.exe are all looked up inside it.
    /// </summary>
    private const string AppDataDir = "AudioEditor";
    private const string LicenseName = "license.dat";

    /// <summary>
    /// Chooses the Dark or Light theme dictionary and also the background of the waveform bitmap,
    /// so flipping it needs both ApplyTheme and a redraw.
    /// </summary>
    private bool _isDark;
    /// <summary>
    /// Stays zero until a file has been probed successfully. The overlay, drag and fade code treat
    /// zero as "no usable file" and return early, which also keeps them from dividing by it.
    /// </summary>
    private TimeSpan _audioDuration = TimeSpan.Zero;
    /// <summary>
    /// Stops a second export from starting while one runs; only PerformExportAsync sets and clears
    /// it.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Exists only while an export runs, so Window_Closing can cancel the running ffmpeg job and
    /// does nothing otherwise.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Which trim handle the mouse is moving: 0 means none, 1 the start handle, 2 the end handle.
    /// </summary>
    private int _waveformDrag;
    /// <summary>
    /// Replaced on every canvas resize so that the costly decode and redraw of the waveform runs
    /// once, 180 ms after resizing stops.
    /// </summary>
    private DispatcherTimer? _waveDebounce;
    /// <summary>
    /// Kept so ApplyLanguage can translate the banner again after a language switch; null means no
    /// newer version was reported.
    /// </summary>
    private string? _updateVersion;
    /// <summary>
    /// Lets ShowUpdateBanner act only once until HideUpdateBanner resets it.
    /// </summary>
    private bool _bannerShown;

    // ── Language / translations ───────────────────────────────────────────────

    private static readonly string[] LangCodes = ["sk", "en", "cz", "de"];

    /// <summary>
    /// Keyed first by language code, matching LangCodes and the language buttons' Tag values, then
    /// by string key. All four languages define the same keys. T falls back to English and then to
    /// the key itself, so a missing entry shows its key instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> TR = new()
    {
        ["sk"] = new()
        {
            ["ready"]               = "Pripravené",
            ["loading"]             = "Načítavam…",
            ["dlg_select_audio"]    = "Vybrať audio súbor",
            ["dlg_save_audio"]      = "Uložiť audio",
            ["browse"]              = "Prehľadať...",
            ["export"]              = "Exportovať audio",
            ["donate"]              = "♥  Podporte vývoj",
            ["pro_lock"]            = "★  Odomknúť Pro",
            ["subtitle"]            = "Strihaj, normalizuj, fade a konvertuj audio",
            ["drop_text"]           = "Presuňte audio súbor sem alebo kliknite Prehľadať",
            ["browse_file"]         = "Prehľadať súbor",
            ["change_file"]         = "Zmeniť",
            ["sec_trim"]            = "STRIHANIE",
            ["lbl_start"]           = "Začiatok",
            ["lbl_end"]             = "Koniec",
            ["lbl_duration"]        = "Trvanie",
            ["sec_vol"]             = "HLASITOSŤ A NORMALIZÁCIA",
            ["vol_adjust"]          = "Nastaviť hlasitosť",
            ["sec_fade"]            = "FADE IN / FADE OUT",
            ["fade_in"]             = "Fade In",
            ["fade_out"]            = "Fade Out",
            ["sec_format"]          = "VÝSTUPNÝ FORMÁT",
            ["normalize_lbl"]       = "Normalizovať na -14 LUFS",
            ["normalize_hint"]      = "Normalizácia hlasitosti pre streaming platformy",
            ["sec_cleanup"]         = "ČISTENIE ZVUKU",
            ["denoise_lbl"]         = "Redukcia šumu",
            ["denoise_hint"]        = "Potlačí pozadový šum a syčanie (ffmpeg FFT denoiser)",
            ["trim_silence_lbl"]    = "Orezať ticho",
            ["trim_silence_hint"]   = "Odstráni ticho zo začiatku a konca nahrávky",
            ["fade_duration"]       = "Trvanie:",
            ["quality_label"]       = "Kvalita:",
            ["pro_card_title"]      = "Odomknúť Audio Editor Pro — $8.99",
            ["pro_feat_1"]          = "→  Fade In / Fade Out efekty",
            ["pro_feat_2"]          = "→  Normalizácia hlasitosti (Normalize)",
            ["pro_feat_3"]          = "→  Orezanie ticha (Trim Silence)",
            ["pro_feat_4"]          = "→  Batch spracovanie viacerých súborov",
            ["pro_feat_5"]          = "→  Nastavenie kvality výstupu (10–100%)",
            ["buy_pro"]             = "Kúpiť Pro — $8.99",
            ["have_key"]            = "Mám licenčný kľúč",
            ["lic_title"]           = "Odomknúť Pro",
            ["lic_sub"]             = "Kúpili ste licenciu? Vložte kľúč nižšie.",
            ["lic_buy"]             = "Kúpiť Pro →",
            ["lic_or"]              = "— alebo zadajte existujúci kľúč —",
            ["lic_activate"]        = "Aktivovať",
            ["lic_cancel"]          = "Zrušiť",
            ["lic_invalid"]         = "❌ Neplatný licenčný kľúč.",
            ["lic_success"]         = "Pro odomknuté! Ďakujeme.",
            ["lic_save_err"]        = "Chyba pri ukladaní kľúča:",
            ["pro_active_title"]    = "Audio Editor Pro — Aktivované",
            ["pro_active_sub"]      = "Fade In/Out · Normalizácia · Trim Silence · Kvalita výstupu",
            ["manage_lic"]          = "Deaktivovať",
            ["deact_confirm"]       = "Naozaj chcete deaktivovať Pro licenciu?",
            ["deact_title"]         = "Deaktivovať Pro",
            ["update_msg"]          = "↑ Dostupná nová verzia v{0}  —",
            ["update_download"]     = "Stiahnuť ↗",
            ["save_to"]             = "📂  Uložiť do...",
            ["reveal_output"]       = "📁  Otvoriť výstup",
        },
        ["en"] = new()
        {
            ["ready"]               = "Ready",
            ["loading"]             = "Loading…",
            ["dlg_select_audio"]    = "Select Audio File",
            ["dlg_save_audio"]      = "Save Audio",
            ["browse"]              = "Browse...",
            ["export"]              = "Export Audio",
            ["donate"]              = "♥  Support development",
            ["pro_lock"]            = "★  Unlock Pro",
            ["subtitle"]            = "Trim, normalize, fade and convert audio",
            ["drop_text"]           = "Drop audio file here or click Browse",
            ["browse_file"]         = "Browse File",
            ["change_file"]         = "Change",
            ["sec_trim"]            = "TRIM",
            ["lbl_start"]           = "Start",
            ["lbl_end"]             = "End",
            ["lbl_duration"]        = "Duration",
            ["sec_vol"]             = "VOLUME & NORMALIZE",
            ["vol_adjust"]          = "Adjust volume",
            ["sec_fade"]            = "FADE IN / FADE OUT",
            ["fade_in"]             = "Fade In",
            ["fade_out"]            = "Fade Out",
            ["sec_format"]          = "OUTPUT FORMAT",
            ["normalize_lbl"]       = "Normalize to -14 LUFS",
            ["normalize_hint"]      = "Loudness normalization for streaming platforms",
            ["sec_cleanup"]         = "AUDIO CLEANUP",
            ["denoise_lbl"]         = "Noise reduction",
            ["denoise_hint"]        = "Suppresses background hiss and noise (ffmpeg FFT denoiser)",
            ["trim_silence_lbl"]    = "Trim silence",
            ["trim_silence_hint"]   = "Removes silence from the start and end of the recording",
            ["fade_duration"]       = "Duration:",
            ["quality_label"]       = "Quality:",
            ["pro_card_title"]      = "Unlock Audio Editor Pro — $8.99",
            ["pro_feat_1"]          = "→  Fade In / Fade Out effects",
            ["pro_feat_2"]          = "→  Volume normalization",
            ["pro_feat_3"]          = "→  Trim silence from audio",
            ["pro_feat_4"]          = "→  Batch processing of multiple files",
            ["pro_feat_5"]          = "→  Output quality control (10–100%)",
            ["buy_pro"]             = "Buy Pro — $8.99",
            ["have_key"]            = "I have a license key",
            ["lic_title"]           = "Unlock Pro",
            ["lic_sub"]             = "Purchased a license? Paste your key below.",
            ["lic_buy"]             = "Buy Pro →",
            ["lic_or"]              = "— or enter an existing key —",
            ["lic_activate"]        = "Activate",
            ["lic_cancel"]          = "Cancel",
            ["lic_invalid"]         = "❌ Invalid license key.",
            ["lic_success"]         = "Pro unlocked! Thank you.",
            ["lic_save_err"]        = "Error saving key:",
            ["pro_active_title"]    = "Audio Editor Pro — Active",
            ["pro_active_sub"]      = "Fade In/Out · Normalize · Trim Silence · Output Quality",
            ["manage_lic"]          = "Deactivate",
            ["deact_confirm"]       = "Are you sure you want to deactivate your Pro license?",
            ["deact_title"]         = "Deactivate Pro",
            ["update_msg"]          = "↑ New version v{0} available  —",
            ["update_download"]     = "Download ↗",
            ["save_to"]             = "📂  Save to...",
            ["reveal_output"]       = "📁  Open output",
        },
        ["cz"] = new()
        {
            ["ready"]               = "Připraveno",
            ["loading"]             = "Načítávám…",
            ["dlg_select_audio"]    = "Vybrat audio soubor",
            ["dlg_save_audio"]      = "Uložit audio",
            ["browse"]              = "Procházet...",
            ["export"]              = "Exportovat audio",
            ["donate"]              = "♥  Podpořte vývoj",
            ["pro_lock"]            = "★  Odemknout Pro",
            ["subtitle"]            = "Střihej, normalizuj, fade a konvertuj audio",
            ["drop_text"]           = "Přetáhněte audio soubor sem nebo klikněte Procházet",
            ["browse_file"]         = "Procházet soubor",
            ["change_file"]         = "Změnit",
            ["sec_trim"]            = "STŘIHÁNÍ",
            ["lbl_start"]           = "Začátek",
            ["lbl_end"]             = "Konec",
            ["lbl_duration"]        = "Trvání",
            ["sec_vol"]             = "HLASITOST A NORMALIZACE",
            ["vol_adjust"]          = "Nastavit hlasitost",
            ["sec_fade"]            = "FADE IN / FADE OUT",
            ["fade_in"]             = "Fade In",
            ["fade_out"]            = "Fade Out",
            ["sec_format"]          = "VÝSTUPNÍ FORMÁT",
            ["normalize_lbl"]       = "Normalizovat na -14 LUFS",
            ["normalize_hint"]      = "Normalizace hlasitosti pro streamovací platformy",
            ["sec_cleanup"]         = "ČIŠTĚNÍ ZVUKU",
            ["denoise_lbl"]         = "Redukce šumu",
            ["denoise_hint"]        = "Potlačí pozadí šum a syčení (ffmpeg FFT denoiser)",
            ["trim_silence_lbl"]    = "Oříznout ticho",
            ["trim_silence_hint"]   = "Odstraní ticho ze začátku a konce nahrávky",
            ["fade_duration"]       = "Trvání:",
            ["quality_label"]       = "Kvalita:",
            ["pro_card_title"]      = "Odemknout Audio Editor Pro — $8.99",
            ["pro_feat_1"]          = "→  Fade In / Fade Out efekty",
            ["pro_feat_2"]          = "→  Normalizace hlasitosti",
            ["pro_feat_3"]          = "→  Ořezání ticha ze záznamu",
            ["pro_feat_4"]          = "→  Dávkové zpracování více souborů",
            ["pro_feat_5"]          = "→  Nastavení kvality výstupu (10–100%)",
            ["buy_pro"]             = "Koupit Pro — $8.99",
            ["have_key"]            = "Mám licenční klíč",
            ["lic_title"]           = "Odemknout Pro",
            ["lic_sub"]             = "Zakoupili jste licenci? Vložte klíč níže.",
            ["lic_buy"]             = "Koupit Pro →",
            ["lic_or"]              = "— nebo zadejte existující klíč —",
            ["lic_activate"]        = "Aktivovat",
            ["lic_cancel"]          = "Zrušit",
            ["lic_invalid"]         = "❌ Neplatný licenční klíč.",
            ["lic_success"]         = "Pro odemknuto! Děkujeme.",
            ["lic_save_err"]        = "Chyba při ukládání klíče:",
            ["pro_active_title"]    = "Audio Editor Pro — Aktivováno",
            ["pro_active_sub"]      = "Fade In/Out · Normalizace · Trim Silence · Kvalita výstupu",
            ["manage_lic"]          = "Deaktivovat",
            ["deact_confirm"]       = "Opravdu chcete deaktivovat Pro licenci?",
            ["deact_title"]         = "Deaktivovat Pro",
            ["update_msg"]          = "↑ Dostupná nová verze v{0}  —",
            ["update_download"]     = "Stáhnout ↗",
            ["save_to"]             = "📂  Uložit do...",
            ["reveal_output"]       = "📁  Otevřít výstup",
        },
        ["de"] = new()
        {
            ["ready"]               = "Bereit",
            ["loading"]             = "Wird geladen…",
            ["dlg_select_audio"]    = "Audiodatei auswählen",
            ["dlg_save_audio"]      = "Audio speichern",
            ["browse"]              = "Durchsuchen...",
            ["export"]              = "Audio exportieren",
            ["donate"]              = "♥  Entwicklung unterstützen",
            ["pro_lock"]            = "★  Pro freischalten",
            ["subtitle"]            = "Ton zuschneiden, normalisieren, ein-/ausblenden",
            ["drop_text"]           = "Audiodatei hierher ziehen oder Durchsuchen klicken",
            ["browse_file"]         = "Datei durchsuchen",
            ["change_file"]         = "Ändern",
            ["sec_trim"]            = "SCHNEIDEN",
            ["lbl_start"]           = "Anfang",
            ["lbl_end"]             = "Ende",
            ["lbl_duration"]        = "Dauer",
            ["sec_vol"]             = "LAUTSTÄRKE & NORMALISIERUNG",
            ["vol_adjust"]          = "Lautstärke anpassen",
            ["sec_fade"]            = "EINBLENDEN / AUSBLENDEN",
            ["fade_in"]             = "Einblenden",
            ["fade_out"]            = "Ausblenden",
            ["sec_format"]          = "AUSGABEFORMAT",
            ["normalize_lbl"]       = "Auf -14 LUFS normalisieren",
            ["normalize_hint"]      = "Lautstärkenormalisierung für Streaming-Plattformen",
            ["sec_cleanup"]         = "AUDIO BEREINIGEN",
            ["denoise_lbl"]         = "Rauschunterdrückung",
            ["denoise_hint"]        = "Unterdrückt Hintergrundrauschen und Zischen (ffmpeg FFT-Denoiser)",
            ["trim_silence_lbl"]    = "Stille zuschneiden",
            ["trim_silence_hint"]   = "Entfernt Stille am Anfang und Ende der Aufnahme",
            ["fade_duration"]       = "Dauer:",
            ["quality_label"]       = "Qualität:",
            ["pro_card_title"]      = "Audio Editor Pro freischalten — $8.99",
            ["pro_feat_1"]          = "→  Fade In / Fade Out Effekte",
            ["pro_feat_2"]          = "→  Lautstärkenormalisierung",
            ["pro_feat_3"]          = "→  Stille aus Audio entfernen",
            ["pro_feat_4"]          = "→  Stapelverarbeitung mehrerer Dateien",
            ["pro_feat_5"]          = "→  Qualitätsstufe der Ausgabe (10–100%)",
            ["buy_pro"]             = "Pro kaufen — $8.99",
            ["have_key"]            = "Ich habe einen Lizenzschlüssel",
            ["lic_title"]           = "Pro freischalten",
            ["lic_sub"]             = "Lizenz gekauft? Schlüssel unten eingeben.",
            ["lic_buy"]             = "Pro kaufen →",
            ["lic_or"]              = "— oder vorhandenen Schlüssel eingeben —",
            ["lic_activate"]        = "Aktivieren",
            ["lic_cancel"]          = "Abbrechen",
            ["lic_invalid"]         = "❌ Ungültiger Lizenzschlüssel.",
            ["lic_success"]         = "Pro freigeschaltet! Vielen Dank.",
            ["lic_save_err"]        = "Fehler beim Speichern des Schlüssels:",
            ["pro_active_title"]    = "Audio Editor Pro — Aktiviert",
            ["pro_active_sub"]      = "Fade In/Out · Normalisierung · Stille entfernen · Ausgabequalität",
            ["manage_lic"]          = "Deaktivieren",
            ["deact_confirm"]       = "Möchten Sie Ihre Pro-Lizenz wirklich deaktivieren?",
            ["deact_title"]         = "Pro deaktivieren",
            ["update_msg"]          = "↑ Neue Version v{0} verfügbar  —",
            ["update_download"]     = "Herunterladen ↗",
            ["save_to"]             = "📂  Speichern unter...",
            ["reveal_output"]       = "📁  Ausgabe öffnen",
        },
    };

    /// <summary>
    /// Shared for the life of the process. The 8-second timeout caps how long the background update
    /// check can run, and its failure is ignored there.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Computed on each access, so LoadLanguage can use it before InitializeComponent runs and
    /// before any instance path is set.
    /// </summary>
    private string LangPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDataDir, "lang.dat");

    private string T(string key)
    {
        if (TR.TryGetValue(_lang, out var dict) && dict.TryGetValue(key, out var val)) return val;
        // When the current language lacks the key, English is tried before the key itself is
        // returned. For example, T("ready") with _lang "de" gives the German text, while an
        // unknown key such as "xyz" returns "xyz".
        if (TR["en"].TryGetValue(key, out var fb)) return fb;
        return key;
    }

    // ── File state ────────────────────────────────────────────────────────────
    private string _inputPath   = "";
    /// <summary>
    /// Set in the constructor and passed to LicenseValidator, LicenseDialog and File.Delete. Every
    /// Pro decision in this window is made from the file at this path.
    /// </summary>
    private string _licensePath = "";
    /// <summary>
    /// Set only after a successful export. The reveal button acts only while it names a file that
    /// still exists.
    /// </summary>
    private string _lastOutputPath = "";
    /// <summary>
    /// Replaced by LoadLanguage at the start of the constructor; until then this default is what T
    /// uses.
    /// </summary>
    private string _lang = "sk";

    /// <summary>
    /// The call order matters. The language is known before InitializeComponent. The license path
    /// is set before UpdateProUI and UpdateFormatNote read it. LoadSettings runs before ApplyTheme
    /// so that the saved dark flag picks the theme. ApplyLanguage comes last and repeats
    /// UpdateProUI with the final texts.
    /// </summary>
    public MainWindow()
    {
        _lang = LoadLanguage();
        InitializeComponent();
        _licensePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDataDir, LicenseName);
        FindFfmpegDir();
        LoadSettings();
        ApplyTheme();
        UpdateProUI();
        ApplyLanguage();
        // Not awaited: the check runs in the background while the window finishes opening, and any
        // failure is swallowed inside it.
        _ = CheckForUpdateAsync();
    }

    /// <summary>
    /// Prefers ffmpeg.exe next to the executable, then one in the app-data folder. If neither
    /// exists, FFMpegCore is left with its own default way of finding the binary.
    /// </summary>
    private void FindFfmpegDir()
    {
        var dir      = AppContext.BaseDirectory;
        var roaming  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDataDir, "ffmpeg.exe");
        string? ffmpegDir = null;
        if (File.Exists(Path.Combine(dir, "ffmpeg.exe")))     ffmpegDir = dir;
        else if (File.Exists(roaming))                        ffmpegDir = Path.GetDirectoryName(roaming);
        if (ffmpegDir != null)
            GlobalFFOptions.Configure(new FFOptions { BinaryFolder = ffmpegDir });
    }

    // ── Browse ────────────────────────────────────────────────────────────────

    private void BtnBrowse_Click(object sender, RoutedEventArgs e) => PickFile();

    private void PickFile()
    {
        // The filter lists common audio extensions first and All Files second, so any file can
        // still be chosen and left for the decoder to accept or reject.
        var dlg = new OpenFileDialog
        {
            Title  = T("dlg_select_audio"),
            Filter = "Audio Files|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.wma|All Files|*.*"
        };
        // A cancelled dialog leaves the current file and its trim settings untouched.
        if (dlg.ShowDialog() == true) LoadFile(dlg.FileName);
    }

    // ── Drag and drop ─────────────────────────────────────────────────────────

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Ignores drops that are not files, such as dragged text.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var files = (string[])e.Data.GetData(DataFormats.FileDrop);
        // When several files are dropped, only the first one is loaded.
        if (files.Length > 0) LoadFile(files[0]);
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Shows the copy cursor only for file drags. Marking the event handled keeps default
        // handling from replacing the chosen effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    // ── Load file ─────────────────────────────────────────────────────────────

    private async void LoadFile(string path)
    {
        // The path and the file view are switched before decoding starts, and export is disabled
        // until the probe succeeds. A slow or failing probe therefore never leaves export enabled
        // for a file whose length is unknown.
        _inputPath = path;
        dropZone.Visibility      = Visibility.Collapsed;
        fileInfo.Visibility      = Visibility.Visible;
        lblFileName.Text         = Path.GetFileName(path);
        lblFileInfo.Text         = T("loading");
        btnExport.IsEnabled      = false;

        try
        {
            // MediaFoundationReader opens the file on a worker thread to read its total time and
            // sample rate. The reader is disposed before the tuple comes back to the UI thread.
            var (dur, sampleRate) = await Task.Run(() =>
            {
                using var r = new MediaFoundationReader(path);
                return (r.TotalTime, r.WaveFormat.SampleRate);
            });

            _audioDuration            = dur;
            var size                  = new FileInfo(path).Length;
            // For example, a file of 3 min 25 s, 5,242,880 bytes and 44100 Hz shows "00:03:25 ·
            // 5.0 MB · 44100 Hz"; the Hz part is omitted when the rate is zero.
            lblFileInfo.Text          = $"{_audioDuration:hh\\:mm\\:ss} · {FormatSize(size)}{(sampleRate > 0 ? $" · {sampleRate} Hz" : "")}";
            // The end box is reset to the full length of the new file; the start box is left as it
            // was.
            txtTrimEnd.Text           = _audioDuration.ToString(@"hh\:mm\:ss");
            // Both export paths become available only here, after a successful probe has set
            // _audioDuration.
            btnExport.IsEnabled       = true;
            btnOpenOutput.IsEnabled   = true;
            UpdateTrimDuration();

            waveformBorder.Visibility = Visibility.Visible;
            _ = DrawWaveformAsync(path);   // fire & forget, re-draw po rozmiestnení
        }
        catch (Exception ex)
        {
            // On failure the file stays selected but export stays disabled, and the reader's
            // message is shown in place of the file details.
            lblFileInfo.Text = "Error: " + ex.Message;
        }
    }

    private void Trim_Changed(object sender, TextChangedEventArgs e) => UpdateTrimDuration();

    private void UpdateTrimDuration()
    {
        // Returns early when the label has not been created yet, because TextChanged can fire
        // while InitializeComponent is still building the controls.
        if (lblTrimDuration == null) return;
        if (!TimeSpan.TryParseExact(txtTrimStart.Text, @"hh\:mm\:ss", null, out var start) ||
            !TimeSpan.TryParseExact(txtTrimEnd.Text,   @"hh\:mm\:ss", null, out var end))
        {
            lblTrimDuration.Text = "—";
            return;
        }
        // For example, a start of 00:00:10 and an end of 00:01:30 show 00:01:20. An end at or
        // before the start shows a dash, and so does text that does not match hh:mm:ss.
        var dur = end - start;
        lblTrimDuration.Text = dur > TimeSpan.Zero ? dur.ToString(@"hh\:mm\:ss") : "—";
        // Keeps the shaded areas and handles on the waveform in step with every edit of the trim
        // boxes.
        UpdateWaveformOverlays();
    }

    // ── Waveform (NAudio PCM peaks → WriteableBitmap) ─────────────────────────

    private async Task DrawWaveformAsync(string path)
    {
        // Uses the canvas's laid-out size. Before layout both values are zero, so the method
        // returns, and the SizeChanged debounce draws the waveform once the canvas has a real
        // size.
        double wfW = waveformCanvas.ActualWidth;
        double wfH = waveformCanvas.ActualHeight;
        if (wfW < 4 || wfH < 4) return;

        // The bitmap holds exactly one peak column per horizontal pixel.
        int w = (int)wfW, h = (int)wfH;

        float[] peaks;
        try
        {
            peaks = await Task.Run(() =>
            {
                using var reader = new AudioFileReader(path);
                int  ch            = reader.WaveFormat.Channels;
                // AudioFileReader delivers float samples interleaved across channels, so the total
                // is frames times channel count.
                var  totalSamples  = (long)(reader.TotalTime.TotalSeconds * reader.WaveFormat.SampleRate) * ch;
                // Example: 10 s of stereo at 44100 Hz is 882,000 samples. On a 600-pixel canvas
                // each bin is 1,470 samples, which is already a multiple of 2. Rounding down to
                // whole frames keeps every read starting on the same channel, and the Math.Max
                // keeps a bin at least one frame long for very short files.
                int  samplesPerBin = (int)Math.Max(ch, totalSamples / w);
                samplesPerBin      = (samplesPerBin / ch) * ch;
                var result         = new float[w];
                var buf            = new float[samplesPerBin];
                for (int x = 0; x < w; x++)
                {
                    // Each read consumes the next bin in order. A short final read still gives a
                    // peak, and a zero read leaves the remaining columns at zero, which draws as
                    // the one-pixel minimum line.
                    int read = reader.Read(buf, 0, samplesPerBin);
                    if (read == 0) break;
                    float mx = 0;
                    // The peak is the largest absolute sample over all channels in the bin, so a
                    // stereo bin is drawn from whichever channel is louder.
                    for (int i = 0; i < read; i++) mx = Math.Max(mx, Math.Abs(buf[i]));
                    result[x] = mx;
                }
                return result;
            });
        }
        catch { return; }

        // Kreslíme do WriteableBitmap (farba nezávislá od XAML binding engine)
        var wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
        // Bgra32 uses four bytes per pixel in B, G, R, A order, row by row, which gives a stride
        // of w * 4.
        var pixels = new byte[w * h * 4];
        // The background value depends on the theme, so a theme change leaves a stale background
        // until the waveform is redrawn.
        byte bgVal = _isDark ? (byte)0x1F : (byte)0xFF;
        for (int p = 0; p < pixels.Length; p += 4)
        {
            pixels[p]     = bgVal;   // B
            pixels[p + 1] = bgVal;   // G
            pixels[p + 2] = bgVal;   // R
            pixels[p + 3] = 255;     // A
        }

        int centerY = h / 2;
        for (int x = 0; x < peaks.Length && x < w; x++)
        {
            // The bar's half-height is the peak times 92% of the half-height, at least one pixel.
            // For example, h 100 gives centerY 50, and a peak of 0.5 gives 23 pixels above and
            // below the centre line.
            int barH = Math.Max(1, (int)(peaks[x] * centerY * 0.92f));
            // The y < h bound stops the bar at the bottom edge of the bitmap.
            for (int y = centerY - barH; y <= centerY + barH && y < h; y++)
            {
                // Row-major offset: row y starts at y * w pixels, and x moves along that row.
                int idx = (y * w + x) * 4;
                pixels[idx]     = 0x77; // B
                pixels[idx + 1] = 0x27; // G
                pixels[idx + 2] = 0xDB; // R
                pixels[idx + 3] = 255;
            }
        }

        // The whole buffer is written in one call with the same stride used to fill it.
        wb.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
        // Frozen once it is complete because it is never changed afterwards; a redraw builds a new
        // bitmap.
        wb.Freeze();
        waveformImage.Source = wb;
        // The image is sized to the bitmap's pixels so that one pixel matches one unit of canvas
        // width, which the overlay and drag maths rely on.
        waveformImage.Width  = w;
        waveformImage.Height = h;
        UpdateWaveformOverlays();
    }

    /// <summary>
    /// Turns trim times into x positions proportional to the file length. For example, a 100 s file
    /// on a 500-pixel canvas with start 20 s and end 80 s gives xStart 100 and xEnd 400, so the
    /// left shade covers 0–100 and the right shade covers 400–500.
    /// </summary>
    private void UpdateWaveformOverlays()
    {
        if (waveformCanvas == null) return;
        double wW = waveformCanvas.ActualWidth, wH = waveformCanvas.ActualHeight;
        if (wW <= 0 || wH <= 0 || _audioDuration.TotalSeconds <= 0) return;

        double total = _audioDuration.TotalSeconds;
        // Text that does not parse counts as zero. For the end box that moves the right shade to x
        // 0, so it covers the whole width.
        var startTs = TimeSpan.TryParseExact(txtTrimStart.Text, @"hh\:mm\:ss", null, out var s) ? s : TimeSpan.Zero;
        var endTs   = TimeSpan.TryParseExact(txtTrimEnd.Text,   @"hh\:mm\:ss", null, out var e) ? e : TimeSpan.Zero;
        double xStart = startTs.TotalSeconds / total * wW;
        double xEnd   = endTs.TotalSeconds   / total * wW;

        waveSelL.Width  = Math.Max(0, xStart);
        waveSelL.Height = wH;
        waveSelR.Width  = Math.Max(0, wW - xEnd);
        waveSelR.Height = wH;
        Canvas.SetLeft(waveSelR, xEnd);

        waveHandleL.Height = wH;
        // Each handle is placed 3 pixels left of its time. The left one is clamped to x ≥ 0 and
        // the right one to x ≤ wW - 6, so neither leaves the canvas.
        Canvas.SetLeft(waveHandleL, Math.Max(0, xStart - 3));

        waveHandleR.Height = wH;
        Canvas.SetLeft(waveHandleR, Math.Min(wW - 6, xEnd - 3));
    }

    /// <summary>
    /// Picks the handle to move. Within 15 pixels of the start handle's position wins first, then
    /// the end handle. Otherwise the nearer one is chosen, so a click anywhere moves one handle
    /// straight to the pointer.
    /// </summary>
    private void Waveform_Down(object sender, MouseButtonEventArgs e)
    {
        if (_audioDuration.TotalSeconds <= 0) return;
        double x     = e.GetPosition(waveformCanvas).X;
        double lHLeft = Canvas.GetLeft(waveHandleL);
        double rHLeft = Canvas.GetLeft(waveHandleR);
        if (Math.Abs(x - lHLeft) <= 15)                          _waveformDrag = 1;
        else if (Math.Abs(x - rHLeft) <= 15)                    _waveformDrag = 2;
        else                                                      _waveformDrag = Math.Abs(x - lHLeft) <= Math.Abs(x - rHLeft) ? 1 : 2;
        // Mouse capture keeps Move events coming while the pointer is outside the canvas during a
        // drag.
        waveformCanvas.CaptureMouse();
        ApplyWaveformDrag(x);
    }

    private void Waveform_Move(object sender, MouseEventArgs e)
    {
        if (_waveformDrag == 0) return;
        ApplyWaveformDrag(e.GetPosition(waveformCanvas).X);
    }

    private void Waveform_Up(object sender, MouseButtonEventArgs e)
    {
        // Clearing the mode makes Waveform_Move ignore later movement until the next press.
        _waveformDrag = 0;
        waveformCanvas.ReleaseMouseCapture();
    }

    private void Waveform_Leave(object sender, MouseEventArgs e)
    {
        // When this leave event arrives during a drag, the drag ends and capture is released, so
        // later movement no longer changes the trim times.
        if (_waveformDrag != 0)
        {
            _waveformDrag = 0;
            waveformCanvas.ReleaseMouseCapture();
        }
    }

    private void Waveform_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The overlays follow the new size at once. The bitmap belongs to the old pixel size, so
        // it is redrawn only after 180 ms without further size changes.
        UpdateWaveformOverlays();
        if (string.IsNullOrEmpty(_inputPath)) return;
        _waveDebounce?.Stop();
        _waveDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        // The tick first stops its own timer so it fires just once. It reads _inputPath at tick
        // time, so a file loaded in the meantime is the one drawn.
        _waveDebounce.Tick += async (_, _) => { _waveDebounce?.Stop(); await DrawWaveformAsync(_inputPath); };
        _waveDebounce.Start();
    }

    private void ApplyWaveformDrag(double x)
    {
        double wW   = waveformCanvas.ActualWidth;
        if (wW <= 0 || _audioDuration.TotalSeconds <= 0) return;
        double total = _audioDuration.TotalSeconds;
        // Converts x into whole seconds between 0 and the file length. For example, x 250 on a
        // 500-pixel canvas of a 93 s file gives 46.5 s, which Math.Round turns into 46 s (it
        // rounds halves to the even number).
        var ts = TimeSpan.FromSeconds(Math.Round(Math.Clamp(x / wW * total, 0, total)));
        if (_waveformDrag == 1)
        {
            // The start moves only if it stays strictly before an end that parses, so the handles
            // cannot cross. While the end box is unreadable, the start does not move.
            if (TimeSpan.TryParseExact(txtTrimEnd.Text,   @"hh\:mm\:ss", null, out var end) && ts < end)
                txtTrimStart.Text = ts.ToString(@"hh\:mm\:ss");
        }
        else
        {
            // If the start text fails to parse, start is TimeSpan.Zero, so the end may move to any
            // time above zero.
            TimeSpan.TryParseExact(txtTrimStart.Text, @"hh\:mm\:ss", null, out var start);
            if (ts > start)
                txtTrimEnd.Text = ts.ToString(@"hh\:mm\:ss");
        }
    }

    // ── Volume ────────────────────────────────────────────────────────────────

    private void SlVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label may still be null while InitializeComponent is running, because ValueChanged
        // can fire before the label exists.
        if (lblVolume == null) return;
        double db = slVolume.Value;
        // F0 rounds to whole decibels. For example, 6 shows "+6 dB" and -3.4 shows "-3 dB"; a
        // value that rounds to zero but is not exactly 0 shows "+0 dB" or "-0 dB".
        lblVolume.Text = db == 0 ? "0 dB" : db > 0 ? $"+{db:F0} dB" : $"{db:F0} dB";
    }


    // ── Checkbox changed ──────────────────────────────────────────────────────

    private void Option_Changed(object sender, RoutedEventArgs e) { }

    // ── Export ────────────────────────────────────────────────────────────────

    private string GetSelectedExt()
    {
        // Maps the combo's visible text to an extension. Any other text, including no selection,
        // gives .mp3. BtnOpenOutput_Click maps back using the same labels, so the two must stay in
        // step.
        var selected = (comboFormat.SelectedItem as ComboBoxItem)?.Content?.ToString();
        return selected switch { "WAV" => ".wav", "FLAC" => ".flac", "AAC (M4A)" => ".m4a", _ => ".mp3" };
    }

    private async void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || string.IsNullOrEmpty(_inputPath)) return;
        var ext = GetSelectedExt();
        // Writes next to the source file with an "_edited" suffix. For example, song.wav exported
        // as MP3 becomes song_edited.mp3 in the same folder, and an existing file of that name is
        // overwritten.
        var outputPath = Path.Combine(
            Path.GetDirectoryName(_inputPath)!,
            Path.GetFileNameWithoutExtension(_inputPath) + "_edited" + ext);
        await PerformExportAsync(outputPath, ext);
    }

    private async void BtnOpenOutput_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || string.IsNullOrEmpty(_inputPath)) return;
        var ext       = GetSelectedExt();
        var defName   = Path.GetFileNameWithoutExtension(_inputPath) + "_edited" + ext;
        // The reverse of GetSelectedExt, used to label the filter in the save dialog.
        var fmtLabel  = ext switch { ".wav" => "WAV", ".flac" => "FLAC", ".m4a" => "AAC (M4A)", _ => "MP3" };
        var dlg = new SaveFileDialog
        {
            Title        = T("dlg_save_audio"),
            FileName     = defName,
            Filter       = $"{fmtLabel} (*{ext})|*{ext}|All Files|*.*"
        };
        // Cancelling the dialog exports nothing and leaves _isBusy untouched.
        if (dlg.ShowDialog() != true) return;
        await PerformExportAsync(dlg.FileName, ext);
    }

    private void BtnRevealOutput_Click(object sender, RoutedEventArgs e)
    {
        // Quotes are removed from the path before it is wrapped in quotes for explorer's /select
        // switch, so the argument stays one quoted path.
        if (!string.IsNullOrEmpty(_lastOutputPath) && File.Exists(_lastOutputPath))
            Process.Start("explorer.exe", $"/select,\"{_lastOutputPath.Replace("\"", "")}\"");
    }

    /// <summary>
    /// Both export buttons come here. The UI is locked first, and the finally block always restores
    /// it and disposes the token source, whether the export succeeds, fails or is cancelled.
    /// </summary>
    private async Task PerformExportAsync(string outputPath, string ext)
    {
        _isBusy = true;
        btnExport.IsEnabled = false;
        btnOpenOutput.IsEnabled = false;
        pbExport.Visibility = Visibility.Visible;
        _cts = new CancellationTokenSource();

        try
        {
            TimeSpan trimStart = TimeSpan.Zero, trimEnd = TimeSpan.Zero;
            // Trimming applies only when both boxes parse and the end is after the start;
            // otherwise the whole file is exported. Because of the short-circuit, trimEnd stays
            // zero when the start fails to parse.
            bool doTrim = TimeSpan.TryParseExact(txtTrimStart.Text, @"hh\:mm\:ss", null, out trimStart)
                       && TimeSpan.TryParseExact(txtTrimEnd.Text,   @"hh\:mm\:ss", null, out trimEnd)
                       && trimEnd > trimStart;

            double volumeDb     = slVolume.Value;
            // A 0 dB setting adds no filter even when the box is checked.
            bool doVolume       = chkVolume.IsChecked == true && volumeDb != 0.0;

            bool doFadeIn       = chkFadeIn.IsChecked == true;
            bool doFadeOut      = chkFadeOut.IsChecked == true;
            bool doNormalize    = chkNormalize.IsChecked == true;
            bool doDenoise      = chkDenoise.IsChecked == true;
            bool doTrimSilence  = chkTrimSilence.IsChecked == true;
            // An unchecked fade is 0 s. A checked one parses its combo label, so "2s" gives 2.0.
            double fadeInSec    = doFadeIn  ? ParseFadeSeconds((comboFadeIn.SelectedItem  as ComboBoxItem)?.Content?.ToString()) : 0.0;
            double fadeOutSec   = doFadeOut ? ParseFadeSeconds((comboFadeOut.SelectedItem as ComboBoxItem)?.Content?.ToString()) : 0.0;

            if (doFadeIn || doFadeOut)
            {
                // Fades are clamped to the length being exported. The fade-in is clamped first and
                // the fade-out gets what is left. For example, a 3 s trim with 2 s in and 2 s out
                // becomes 2 s in and 1 s out.
                var effective = doTrim ? trimEnd - trimStart : _audioDuration;
                var maxSec    = effective.TotalSeconds;
                fadeInSec  = Math.Max(0.0, Math.Min(fadeInSec,  maxSec));
                fadeOutSec = Math.Max(0.0, Math.Min(fadeOutSec, maxSec - fadeInSec));
            }

            // Build audio filter chain using ffmpeg audio filters
            var filters = new List<string>();

            if (doTrimSilence)
                filters.Add("silenceremove=start_periods=1:start_threshold=-50dB:start_silence=0.1:stop_periods=1:stop_threshold=-50dB:stop_silence=0.1");
            if (doDenoise)     filters.Add("afftdn"); // FFT denoiser (ffmpeg built-in)
            // Turns decibels into a linear gain, with the invariant culture so the decimal
            // separator is a dot. For example, +6 dB gives volume=1.9953 and -6 dB gives
            // volume=0.5012.
            if (doVolume)      filters.Add(string.Create(CultureInfo.InvariantCulture, $"volume={Math.Pow(10, volumeDb / 20.0):F4}"));
            // Asks ffmpeg's loudnorm for integrated loudness -14 LUFS, true peak -1 dBTP and
            // loudness range 11, in line with the -14 LUFS label.
            if (doNormalize)   filters.Add("loudnorm=I=-14:TP=-1:LRA=11");
            // Starts at 0 s of the filter input, which is the trim start when trimming, because
            // the seek happens on the input.
            if (doFadeIn)      filters.Add(string.Create(CultureInfo.InvariantCulture, $"afade=t=in:st=0:d={fadeInSec:F1}"));
            if (doFadeOut)
            {
                var dur = doTrim ? (trimEnd - trimStart).TotalSeconds : _audioDuration.TotalSeconds;
                // The fade-out start is counted back from the end of the exported span; for a 60 s
                // selection with a 2 s fade-out this yields st=58.0:d=2.0. Silence removal shortens
                // the audio by a length only ffmpeg knows, so then the fade-out is a fade-in on the
                // reversed stream, which ends where the audio ends.
                if (doTrimSilence)
                    filters.Add(string.Create(CultureInfo.InvariantCulture, $"areverse,afade=t=in:st=0:d={fadeOutSec:F1},areverse"));
                else
                    filters.Add(string.Create(CultureInfo.InvariantCulture, $"afade=t=out:st={dur - fadeOutSec:F1}:d={fadeOutSec:F1}"));
            }

            // ffmpeg's anull filter passes audio through unchanged, so the -af argument is always
            // valid even with no options checked.
            var filterStr = filters.Count > 0 ? string.Join(",", filters) : "anull";

            bool isPro = LicenseValidator.IsProUnlocked(_licensePath);
            // Without Pro the bitrate is fixed at 128 kbps whatever the quality slider shows, the
            // same rule UpdateFormatNote uses for its note.
            int exportBitrate = isPro ? QualityToBitrate(slQuality.Value) : 128;

            await FFMpegArguments
                .FromFileInput(_inputPath, false, o =>
                {
                    if (doTrim)
                    {
                        // Seek and EndSeek are input options, so ffmpeg reads only the trimmed
                        // span, and filter timestamps count from the trim start.
                        o.Seek(trimStart);
                        o.EndSeek(trimEnd);
                    }
                })
                .OutputToFile(outputPath, true, o =>
                {
                    // The whole filter chain goes in as one quoted custom argument.
                    o.WithCustomArgument($"-af \"{filterStr}\"");

                    // The bitrate applies only to the MP3 and AAC encoders. FLAC gets just its
                    // codec, and WAV gets no codec call, which leaves ffmpeg to use its default
                    // for the .wav container.
                    if (ext == ".mp3")
                        o.WithAudioCodec("libmp3lame")
                         .WithAudioBitrate(exportBitrate);
                    else if (ext == ".m4a")
                        o.WithAudioCodec("aac")
                         .WithAudioBitrate(exportBitrate);
                    else if (ext == ".flac")
                        o.WithAudioCodec("flac");
                })
                .CancellableThrough(_cts.Token)
                .ProcessAsynchronously();

            // Saved only on success, so a failed export keeps the previous file as the reveal
            // target.
            _lastOutputPath = outputPath;
            lblStatus.Text = Path.GetFileName(outputPath);
            btnRevealOutput.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Any failure, from ffmpeg or from the file system, is shown in the status line and is
            // not passed on to the async void callers.
            lblStatus.Text = "Error: " + ex.Message;
        }
        finally
        {
            _isBusy = false;
            btnExport.IsEnabled = true;
            btnOpenOutput.IsEnabled = true;
            pbExport.Visibility = Visibility.Collapsed;
            // Disposed and set to null so that Window_Closing has nothing to cancel once no export
            // is running.
            _cts?.Dispose();
            _cts = null;
        }
    }

    // ── Window closing ────────────────────────────────────────────────────────

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancels a running export's token, which FFMpegCore watches through CancellableThrough.
        // With no export running, _cts is null and nothing happens.
        _cts?.Cancel();
    }

    /// <summary>
    /// Unknown or missing labels fall back to 0.5 s, the same as the shortest option.
    /// </summary>
    private static double ParseFadeSeconds(string? s) => s switch
    {
        "0.5s" => 0.5,
        "1s"   => 1.0,
        "2s"   => 2.0,
        "3s"   => 3.0,
        _      => 0.5
    };

    private void SlQuality_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Guards against ValueChanged firing during InitializeComponent before the label exists.
        if (lblQualityVal == null) return;
        lblQualityVal.Text = $"{(int)slQuality.Value}%";
        UpdateFormatNote();
    }

    private void ComboFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateFormatNote();
    }

    private void UpdateFormatNote()
    {
        // Returns while the controls are still being created or nothing is selected. Otherwise the
        // license is checked on every call, so a license change shows up at the next refresh.
        if (lblFormatNote == null || comboFormat?.SelectedItem == null) return;
        var selected = (comboFormat.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "MP3";
        int kbps = LicenseValidator.IsProUnlocked(_licensePath) ? QualityToBitrate(slQuality.Value) : 128;
        // WAV and FLAC are shown as lossless. Every other label, AAC included, shows the bitrate
        // export would use.
        lblFormatNote.Text = selected switch { "WAV" => "lossless · stereo", "FLAC" => "lossless · stereo", _ => $"{kbps} kbps · stereo" };
    }

    /// <summary>
    /// Maps the quality percentage to a standard bitrate. Each band includes its upper limit, so 25
    /// gives 64, 50 gives 128, 80 gives 256, and anything above 90 gives 320.
    /// </summary>
    private static int QualityToBitrate(double q) => q switch
    {
        <= 25  => 64,
        <= 40  => 96,
        <= 60  => 128,
        <= 75  => 192,
        <= 90  => 256,
        _      => 320
    };

    // ── Pro / License ─────────────────────────────────────────────────────────

    private void BtnManageLicense_Click(object sender, RoutedEventArgs e)
    {
        // Only a Yes answer deactivates. The license file is deleted, and errors such as a missing
        // file are ignored. LicenseValidator.InvalidateCache is then called before UpdateProUI
        // checks the license again.
        if (MessageBox.Show(T("deact_confirm"), T("deact_title"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            try { File.Delete(_licensePath); } catch { }
            LicenseValidator.InvalidateCache();
            UpdateProUI();
        }
    }

    // ── Language ──────────────────────────────────────────────────────────────

    private string LoadLanguage()
    {
        try
        {
            // A saved code is used only if it is one of LangCodes. A missing, unreadable or
            // unknown file falls through to the operating system's UI language.
            if (File.Exists(LangPath))
            {
                var saved = File.ReadAllText(LangPath).Trim();
                if (Array.IndexOf(LangCodes, saved) >= 0) return saved;
            }
        }
        catch { }
        // Maps the two-letter code of the OS UI language to the app's codes. Czech is "cs" in .NET
        // but "cz" here, and any other language defaults to Slovak.
        var sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
        if (sys == "de") return "de";
        if (sys == "cs") return "cz";
        if (sys == "en") return "en";
        return "sk";
    }

    private void SaveLanguage()
    {
        try
        {
            // The folder is created first because WriteAllText does not create directories.
            // Failures are ignored, and the choice is then simply not remembered at the next
            // start.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDataDir));
            File.WriteAllText(LangPath, _lang, System.Text.Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Sets every translated text. It also clears the status line and ends with UpdateProUI,
    /// because the Pro-gated checkbox labels include translated text.
    /// </summary>
    private void ApplyLanguage()
    {
        // Version
        lblVersion.Text = $"v{AppVersion}";

        // Fixed UI texts
        lblStatus.Text               = "";
        btnExport.Content            = T("export");
        btnDonate.Content            = T("donate");
        tbSubtitle.Text              = T("subtitle");
        tbDropText.Text              = T("drop_text");
        btnBrowse.Content            = T("browse_file");
        btnChangeFile.Content        = T("change_file");
        tbTrimHeader.Text            = T("sec_trim");
        tbLblStart.Text              = T("lbl_start");
        tbLblEnd.Text                = T("lbl_end");
        tbLblDuration.Text           = T("lbl_duration");
        tbVolHeader.Text             = T("sec_vol");
        chkVolume.Content            = T("vol_adjust");
        tbFadeHeader.Text            = T("sec_fade");
        tbNormalizeHint.Text         = T("normalize_hint");
        tbFadeInDur.Text             = T("fade_duration");
        tbFadeOutDur.Text            = T("fade_duration");
        tbCleanupHeader.Text         = T("sec_cleanup");
        tbDenoiseHint.Text           = T("denoise_hint");
        tbTrimSilenceHint.Text       = T("trim_silence_hint");
        tbFormatHeader.Text          = T("sec_format");
        tbQualityLabel.Text          = T("quality_label");
        tbProCardTitle.Text          = T("pro_card_title");
        tbProFeat1.Text              = T("pro_feat_1");
        tbProFeat2.Text              = T("pro_feat_2");
        tbProFeat3.Text              = T("pro_feat_3");
        tbProFeat4.Text              = T("pro_feat_4");
        tbProFeat5.Text              = T("pro_feat_5");
        btnBuyPro.Content            = T("buy_pro");
        btnHaveKey.Content           = T("have_key");
        btnOpenOutput.Content        = T("save_to");
        btnRevealOutput.Content      = T("reveal_output");
        // The banner texts are translated again only when a newer version was found, even if the
        // banner has since been closed.
        if (_updateVersion != null)
        {
            lblBannerMsg.Text      = string.Format(T("update_msg"), _updateVersion);
            lblBannerDownload.Text = T("update_download");
        }

        UpdateLangButtons();
        UpdateProUI();
    }

    /// <summary>
    /// Builds new brushes on each call. The inactive foreground is read from the theme currently
    /// merged, so ApplyTheme calls this after swapping dictionaries to pick up the new colour.
    /// </summary>
    private void UpdateLangButtons()
    {
        var active = new SolidColorBrush(Color.FromRgb(0xDB, 0x27, 0x77));
        var white  = Brushes.White;
        var transp = Brushes.Transparent;
        var fg     = (Brush)Application.Current.Resources["ThemeSubtitle"];
        var bdrAct = new SolidColorBrush(Color.FromArgb(0x50, 0xF9, 0xA8, 0xD4));
        var thin   = new Thickness(1);

        foreach (var (btn, code) in new[]
        {
            (btnLangSK, "sk"), (btnLangEN, "en"), (btnLangCZ, "cz"), (btnLangDE, "de")
        })
        {
            // Only the button whose code equals _lang is filled; the others stay transparent with
            // a thin tinted border.
            bool isActive = code == _lang;
            btn.Background      = isActive ? active : transp;
            btn.Foreground      = isActive ? white  : fg;
            btn.BorderBrush     = isActive ? active : bdrAct;
            btn.BorderThickness = thin;
        }
    }

    private void SetLang(string lang)
    {
        // The choice is saved before it is applied, so a language switch persists even if applying
        // it fails partway.
        _lang = lang;
        SaveLanguage();
        ApplyLanguage();
    }

    private void BtnLang_Click(object sender, RoutedEventArgs e)
    {
        // Each language button carries its code in Tag. A button without a string Tag does
        // nothing.
        if (sender is Button btn && btn.Tag is string code) SetLang(code);
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the address in the default browser instead of
    /// treating it as an executable.
    /// </summary>
    private void BtnDonate_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo { FileName = "https://ko-fi.com/example", UseShellExecute = true });

    private void LblEvneviaLink_Click(object sender, MouseButtonEventArgs e) =>
        Process.Start(new ProcessStartInfo { FileName = "https://maker.example", UseShellExecute = true });

    private void BtnBuyPro_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://audioeditor.example/#pricing") { UseShellExecute = true });

    private void BtnHaveKey_Click(object sender, RoutedEventArgs e)
    {
        // The dialog gets the license path, the T method for its texts and the purchase address.
        // The window refreshes its Pro state only when the dialog closes with a true result.
        var dlg = new LicenseDialog(_licensePath, T, "https://audioeditor.example/#pricing") { Owner = this };
        if (dlg.ShowDialog() == true) UpdateProUI();
    }

    private void UpdateProUI()
    {
        // A single license check decides every gated control below, so they cannot disagree within
        // one refresh.
        bool pro = LicenseValidator.IsProUnlocked(_licensePath);

        proCard.Visibility       = pro ? Visibility.Collapsed : Visibility.Visible;
        proActiveCard.Visibility = pro ? Visibility.Visible   : Visibility.Collapsed;

        // Normalize
        chkNormalize.IsEnabled = pro;
        // Locked options get a lock prefix and a " (Pro)" suffix. For example, the English fade-in
        // label reads "🔒 Fade In (Pro)" without a license and "Fade In" with one.
        chkNormalize.Content   = (pro ? "" : "🔒 ") + T("normalize_lbl") + (pro ? "" : " (Pro)");
        // SetResourceReference ties the foreground to a resource key rather than a fixed brush, so
        // a later theme swap recolours it without this method running again.
        chkNormalize.SetResourceReference(Control.ForegroundProperty, pro ? "ThemeText" : "ThemeProLock");

        // Fade In / Fade Out
        chkFadeIn.IsEnabled    = pro;
        chkFadeOut.IsEnabled   = pro;
        comboFadeIn.IsEnabled  = pro;
        comboFadeOut.IsEnabled = pro;
        chkFadeIn.Content      = (pro ? "" : "🔒 ") + T("fade_in")  + (pro ? "" : " (Pro)");
        chkFadeOut.Content     = (pro ? "" : "🔒 ") + T("fade_out") + (pro ? "" : " (Pro)");
        chkFadeIn.SetResourceReference(Control.ForegroundProperty,  pro ? "ThemeText" : "ThemeProLock");
        chkFadeOut.SetResourceReference(Control.ForegroundProperty, pro ? "ThemeText" : "ThemeProLock");

        // Denoise / Trim Silence
        chkDenoise.IsEnabled     = pro;
        chkTrimSilence.IsEnabled = pro;
        chkDenoise.Content       = (pro ? "" : "🔒 ") + T("denoise_lbl")      + (pro ? "" : " (Pro)");
        chkTrimSilence.Content   = (pro ? "" : "🔒 ") + T("trim_silence_lbl") + (pro ? "" : " (Pro)");
        chkDenoise.SetResourceReference(Control.ForegroundProperty,     pro ? "ThemeText" : "ThemeProLock");
        chkTrimSilence.SetResourceReference(Control.ForegroundProperty, pro ? "ThemeText" : "ThemeProLock");

        // Pro Active card
        tbProActiveTitle.Text = T("pro_active_title");
        tbProActiveSub.Text   = T("pro_active_sub");
        btnManageLicense.Content = T("manage_lic");

        // Quality slider
        slQuality.IsEnabled     = pro;
        lblQualityVal.Text      = $"{(int)slQuality.Value}%";
        lblQualityVal.SetResourceReference(Control.ForegroundProperty, pro ? "ThemeText" : "ThemeProLock");
        tbQualityLabel.SetResourceReference(Control.ForegroundProperty, pro ? "ThemeText2" : "ThemeProLock");
        UpdateFormatNote();
    }

    // ── Update check ──────────────────────────────────────────────────────────

    private async Task CheckForUpdateAsync()
    {
        // Any network, timeout or parse failure is ignored, so a missing connection never blocks
        // or interrupts the window.
        try
        {
            var json  = await _http.GetStringAsync("https://audioeditor.example/version.json");
            // Pulls the version with a regular expression rather than a JSON parser. For example,
            // {"version": "1.3.0"} yields 1.3.0, which is greater than 1.2.8 and shows the banner.
            var match = System.Text.RegularExpressions.Regex.Match(json, @"""version""\s*:\s*""([^""]+)""");
            if (!match.Success) return;
            var latest = match.Groups[1].Value.Trim();
            // Shown only when both strings parse as versions and the remote one is strictly newer.
            // An equal or older version, or one that does not parse, shows nothing.
            if (Version.TryParse(latest, out var lv) && Version.TryParse(AppVersion, out var cv) && lv > cv)
                Dispatcher.Invoke(() => ShowUpdateBanner(latest));
        }
        catch { }
    }

    private void ShowUpdateBanner(string version)
    {
        // Once the banner is shown, later calls do nothing until the banner is closed.
        if (_bannerShown) return;
        _updateVersion = version;
        lblBannerMsg.Text      = string.Format(T("update_msg"), version);
        lblBannerDownload.Text = T("update_download");
        bannerPanel.Visibility = Visibility.Visible;
        _bannerShown           = true;
    }

    private void HideUpdateBanner()
    {
        // Closing resets the flag but keeps _updateVersion, so ApplyLanguage still translates the
        // hidden banner texts.
        bannerPanel.Visibility = Visibility.Collapsed;
        _bannerShown           = false;
    }

    private void BtnBannerClose_Click(object sender, RoutedEventArgs e) => HideUpdateBanner();

    private void BannerDownload_Click(object sender, MouseButtonEventArgs e) =>
        Process.Start(new ProcessStartInfo { FileName = "https://audioeditor.example", UseShellExecute = true });

    // ── Theme ─────────────────────────────────────────────────────────────────

    private void BtnTheme_Click(object sender, RoutedEventArgs e)
    {
        _isDark = !_isDark;
        ApplyTheme();
        // Saved right away so the theme is restored by LoadSettings at the next start.
        SaveSettings();
        // The waveform bitmap has the theme's background baked in, so it is redrawn.
        if (!string.IsNullOrEmpty(_inputPath)) _ = DrawWaveformAsync(_inputPath);
    }

    private void ApplyTheme()
    {
        // Loads Themes/DarkTheme.xaml or Themes/LightTheme.xaml relative to the application.
        var dict = new ResourceDictionary
        {
            Source = new Uri($"Themes/{(_isDark ? "Dark" : "Light")}Theme.xaml", UriKind.Relative)
        };
        // Clearing every merged dictionary before adding the theme means any resource the app
        // needs must live in the theme files themselves.
        Application.Current.Resources.MergedDictionaries.Clear();
        Application.Current.Resources.MergedDictionaries.Add(dict);
        // ThemeIcon comes from the newly merged theme, so the button shows that theme's icon.
        btnTheme.Content = (string)Application.Current.Resources["ThemeIcon"];
        UpdateLangButtons();
    }

    // ── Settings ──────────────────────────────────────────────────────────────

    private string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppDataDir, "settings.dat");

    private void LoadSettings()
    {
        try
        {
            // A missing file leaves the default light theme, and any read error is ignored the
            // same way.
            if (!File.Exists(SettingsPath)) return;
            foreach (var line in File.ReadAllLines(SettingsPath))
            {
                // Splitting into at most two parts keeps any '=' inside the value. Only the "dark"
                // key is used, and any value other than "1" means light.
                var kv = line.Split('=', 2);
                if (kv.Length >= 2 && kv[0] == "dark") _isDark = kv[1] == "1";
            }
        }
        catch { }
    }

    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Rewrites the whole file with the single dark setting, the only one LoadSettings
            // reads.
            File.WriteAllLines(SettingsPath, [$"dark={(_isDark ? "1" : "0")}"]);
        }
        catch { }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string FormatSize(long bytes)
    {
        // Uses binary units. For example, 5,242,880 bytes shows 5.0 MB and 2,048 bytes shows 2 KB;
        // anything under 1 MB is shown in whole kilobytes.
        if (bytes >= 1_073_741_824L) return $"{bytes / 1_073_741_824.0:F1} GB";
        if (bytes >= 1_048_576L)     return $"{bytes / 1_048_576.0:F1} MB";
        return $"{bytes / 1024.0:F0} KB";
    }
}
