/*
 * Holds two immutable value records: one with a user's capture, replay, voice and widget switches
 * and their hotkey strings, and one that pairs instruction text with a context note. Being
 * records, both compare by value and can be copied with changes through with-expressions.
 */
using System.Text.Json;

namespace Lanvodex
{
    /// <summary>
    /// Only the first seven arguments are required; each later flag defaults to false and each
    /// later hotkey to null when omitted.
    /// </summary>
    public record UserCapabilities(string ScreenshotHotkey, string AreaCaptureHotkey, bool HaveYouSeenThatEnabled, string HaveYouSeenThatHotkey, int ReplayWindowSeconds, string MicHotkey, bool VoiceWingmanEnabled, bool YouTubeWidgetAvailable = false, string? YouTubeHotkey = null, bool PcAnalyzerAvailable = false, string? PcAnalyzerHotkey = null, string ToggleOverlayHotkey = null!, bool Dota2WidgetAvailable = false, string? Dota2WidgetHotkey = null)
    {
        /// <summary>
        /// Each property uses its parameter's name, so it replaces the positional property; init
        /// allows setting only at construction or in a with-expression.
        /// </summary>
        public string ScreenshotHotkey { get; init; } = ScreenshotHotkey;
        public string AreaCaptureHotkey { get; init; } = AreaCaptureHotkey;
        public bool HaveYouSeenThatEnabled { get; init; } = HaveYouSeenThatEnabled;
        public string HaveYouSeenThatHotkey { get; init; } = HaveYouSeenThatHotkey;
        public int ReplayWindowSeconds { get; init; } = ReplayWindowSeconds;
        public string MicHotkey { get; init; } = MicHotkey;
        public bool VoiceWingmanEnabled { get; init; } = VoiceWingmanEnabled;
        public bool YouTubeWidgetAvailable { get; init; } = YouTubeWidgetAvailable;
        public string? YouTubeHotkey { get; init; } = YouTubeHotkey;
        public bool PcAnalyzerAvailable { get; init; } = PcAnalyzerAvailable;
        public string? PcAnalyzerHotkey { get; init; } = PcAnalyzerHotkey;
        /// <summary>
        /// Omitting this argument leaves the property null despite its non-nullable type.
        /// </summary>
        public string ToggleOverlayHotkey { get; init; } = ToggleOverlayHotkey;
        public bool Dota2WidgetAvailable { get; init; } = Dota2WidgetAvailable;
        public string? Dota2WidgetHotkey { get; init; } = Dota2WidgetHotkey;
    }
    public record BuiltPrompt(string Instructions, string ContextNote)
    {
        public string Instructions { get; init; } = Instructions;
        public string ContextNote { get; init; } = ContextNote;
    }
}
