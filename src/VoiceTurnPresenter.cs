using System;
using System.Text.RegularExpressions;

namespace Lanvodex
{
    // Wake-phrase handling. "Wing Man" rarely survives STT exactly: it comes
    // back as "wingman", "wing, man", "win men" and similar, often with a
    // greeting like "Hey"/"Hi"/"A" in front. Detection deliberately stops at
    // that phrase boundary.
    public static class WakePhrase
    {
        /// <summary>
        /// Unanchored, so it can match mid-sentence; TryStripWake enforces the leading position by
        /// counting the words before the match.
        /// </summary>
        static readonly Regex Wake = new Regex(
            // optional greeting word (+punctuation) before; "man" is
            // REQUIRED, so bare "Wing" / "Wing!" / greeting "Hey Wing!"
            // never trigger.
            @"\b(?:(?:hey|hi|hay|high|a|ok|okay)\W{0,3})?w[iy]n[gk]?\W{0,2}m[ae]n\b[\s,.!?:;-]*",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// True when the transcript's leading wake phrase was heard, with the
        /// phrase removed and the remainder's first letter capitalized into
        /// a normal question shape.
        public static bool TryStripWake(string transcript, out string rest)
        {
            rest = "";
            if (string.IsNullOrWhiteSpace(transcript)) return false;
            var m = Wake.Match(transcript);
            if (!m.Success) return false;
            // A wake phrase only counts when it LEADS the turn: STT sometimes
            // joins other speech into the same segment, so at most two words
            // may come before the wake phrase.
            string lead = transcript.Substring(0, m.Index);
            // Counts space-separated words only. For "so um yeah wingman" there are 3 words before
            // the match, so it is rejected; "um hey wingman" has 2 and is accepted.
            int leadWords = lead.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
            // Only the first match is examined. When it fails this count, a later wake phrase in
            // the same transcript is not tried.
            if (leadWords > 2) return false;
            string r = transcript.Substring(m.Index + m.Length).Trim();
            // Only the first character is uppercased: "wingman where is x" gives "Where is x".
            rest = r.Length == 0 ? "" : char.ToUpperInvariant(r[0]) + r.Substring(1);
            return true;
        }

        /// True when the turn was nothing but the wake phrase ("Wing Man!").
        public static bool IsWakeOnly(string transcript)
            => TryStripWake(transcript, out var rest) && rest.Length == 0;

        /// Prompt text that follows a heard wake phrase. When the wake was
        /// already heard, the turn with any leading wake phrase stripped is
        /// the prompt.
        public static string QuestionAfterWake(string transcript, bool wakeAlreadyHeard)
        {
            if (TryStripWake(transcript, out string rest)) return rest;
            // A turn without a wake phrase yields an empty prompt until a wake has been heard.
            if (!wakeAlreadyHeard) return "";
            // Not reached with a strippable wake, so Leading only catches forms that Wake
            // rejected, such as a leading greeting plus too many words.
            return StripLeading(transcript);
        }

        static readonly Regex Leading = new Regex(
            @"^\s*(?:(?:hey|hi|hay|a)[\s,.!?-]*)?wing[\s,-]{0,2}m[ae]n[\s,.!?:;-]*",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// Removes a leading wake phrase (with optional greeting) and
        /// capitalizes the remainder.
        public static string StripLeading(string transcript)
        {
            if (string.IsNullOrWhiteSpace(transcript)) return "";
            string rest = Leading.Replace(transcript, "", 1).Trim();
            if (rest.Length == 0) return "";
            return char.ToUpperInvariant(rest[0]) + rest.Substring(1);
        }
    }

    // Coarse phase of the push-to-talk voice turn, shown by the collapsed
    // character's halo.
    public enum VoiceTurnState
    {
        /// <summary>
        /// Cancelled, PersonaSwap and Error are never produced by Derive; they can only come from
        /// outside it.
        /// </summary>
        Idle,         // ready for the next turn
        Recording,    // mic open, capturing the question
        Streaming,    // mic open, input streaming
        Thinking,     // reply pending, no audio yet
        Searching,    // a tool call is in flight
        Speaking,     // reply audio playing
        Cancelled,    // user pressed stop
        PersonaSwap,  // persona swapped mid-turn
        Error         // turn failed
    }

    // One snapshot of raw engine activity flags. Pure data so the state
    // derivation is unit-testable.
    public readonly record struct VoiceTurnSignals(
        bool Recording, bool Streaming, bool Audible, bool Busy, bool Searching);

    // Derives the turn state from raw engine signals.
    //
    // "Thinking" = not recording, reply not done, no audio yet.
    public sealed class VoiceTurnPresenter
    {
        bool _replyHeard;

        public VoiceTurnState State { get; private set; } = VoiceTurnState.Idle;

        /// 0..1 mic energy while Recording/Streaming; 0 at rest. Assigned by
        /// the controller, never derived here.
        public double Level { get; set; }

        /// <summary>
        /// Priority order matters: Recording beats Streaming, and audible playback beats Busy. A
        /// search that runs while audio plays therefore shows Speaking.
        /// </summary>
        public static VoiceTurnState Derive(VoiceTurnSignals s)
        {
            if (s.Recording) return VoiceTurnState.Recording;

            // Search is real backend work, so it gets its own state.
            // Speaking is audible; plain Thinking waits for audio.
            if (s.Streaming) return VoiceTurnState.Streaming;
            if (s.Audible) return VoiceTurnState.Speaking;
            if (s.Busy) return s.Searching ? VoiceTurnState.Searching
                                         : VoiceTurnState.Thinking;
            return VoiceTurnState.Idle;
        }

        /// Recomputes from the latest signals; returns false when unchanged.
        public bool Update(VoiceTurnSignals signals)
        {
            var next = Derive(signals);

            // Update can return Idle while the turn is Busy. This happens after the first
            // Speaking, when Thinking or Searching arrives before the reply has ended.
            if (next == VoiceTurnState.Speaking)
                _replyHeard = true;
            else if (next == VoiceTurnState.Idle ||
                     next == VoiceTurnState.Recording ||
                     next == VoiceTurnState.Streaming)
                _replyHeard = false;
            else if (_replyHeard)
                // Continuous last: done speaking but the ask loop is still
                // generating the next segment. Show Idle until the next
                // Speaking (or a new Recording / Idle resets it).
                next = VoiceTurnState.Idle;

            // Repeated identical snapshots return false, so callers can redraw only on change.
            if (next == State) return false;
            State = next;

            // Level is zeroed on every transition out of the mic states, so the halo never keeps
            // stale energy.
            if (next != VoiceTurnState.Recording && next != VoiceTurnState.Streaming)
                Level = 0;
            return true;
        }

        // ----- Pure controls decisions (directly unit-testable) -----

        // Anything but Idle or Cancelled can be stopped.
        public static bool IsStoppable(VoiceTurnState s) =>
            s != VoiceTurnState.Idle && s != VoiceTurnState.Cancelled;

        // The mute (drag) circle is only meaningful while the mic is open.
        public static bool IsListening(VoiceTurnState s) =>
            s == VoiceTurnState.Recording || s == VoiceTurnState.Streaming;

        // The talking/status pill renders for any stoppable state; it's
        // suppressed entirely when the external mic widget is on screen.
        public static bool ShouldShowPill(VoiceTurnState s, bool micWidgetOnScreen) =>
            IsStoppable(s) && !micWidgetOnScreen;
    }
}
