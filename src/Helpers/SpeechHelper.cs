/*
 * Reads text aloud through one shared synthesizer; each new request first cancels queued or
 * ongoing speech, and errors are swallowed.
 */
using System.Speech.Synthesis;

namespace TeltaVel.Windows.Helpers
{
    /// <summary>
    /// 语音朗读（基于 System.Speech.Synthesis）
    /// </summary>
    public static class SpeechHelper
    {
        private static readonly SpeechSynthesizer _synth = new();

        /// <summary>
        /// 朗读文本
        /// </summary>
        public static void Speak(string text)
        {
            try
            {
                _synth.SpeakAsyncCancelAll();
                // Empty or null text therefore acts like Stop, silencing speech without queuing
                // anything.
                if (!string.IsNullOrEmpty(text))
                    _synth.SpeakAsync(text);
            }
            catch { }
        }

        /// <summary>
        /// 停止朗读
        /// </summary>
        public static void Stop()
        {
            try { _synth.SpeakAsyncCancelAll(); }
            catch { }
        }
    }
}
