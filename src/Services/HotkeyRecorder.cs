/*
 * Tracks one hotkey-recording session, shared app-wide through a lazily created instance. A
 * session starts for one HotkeyItem and keeps the latest key combination passed to Record. On
 * commit it copies that combination onto the item and saves it through HotkeyManager. Enter,
 * EnterOrCommit and Retarget start or redirect a session, while Commit and Cancel end it. Changes
 * of mode or recorded keys raise StateChanged, and spoken prompts are wrapped so a speech failure
 * cannot interrupt the state change.
 */
using System;
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Models;

namespace TeltaVel.Windows.Services
{
    /// <summary>
    /// 全局快捷键录制单例：保存录制状态，并在状态变化时对外发出事件。
    /// </summary>
    public sealed class HotkeyRecorder
    {
        public static HotkeyRecorder Instance => _instance.Value;
        private static readonly Lazy<HotkeyRecorder> _instance = new Lazy<HotkeyRecorder>(() => new HotkeyRecorder());

        public enum Mode { Idle, Recording }

        public Mode CurrentMode { get; private set; } = Mode.Idle;
        public HotkeyItem Target { get; private set; }
        public string RecordedDisplay { get; private set; }
        public int RecordedModifiers { get; private set; }
        public int RecordedVirtualKey { get; private set; }

        public event Action StateChanged;

        /// <summary>
        /// Acts as a toggle: from Idle it starts recording for target and speaks the instructions;
        /// while recording it ignores target and commits the current session.
        /// </summary>
        public void EnterOrCommit(HotkeyItem target)
        {
            if (CurrentMode == Mode.Idle)
            {
                CurrentMode = Mode.Recording;
                Target = target;
                RecordedDisplay = null;
                RecordedModifiers = 0;
                RecordedVirtualKey = 0;
                try { SpeechHelper.Speak("已进入快捷键录制模式：请用方向键或跳格选择要设置的功能，选中后按下您需要的组合键，再按一次 Alt 加空格键即可完成设置。"); } catch { }
                StateChanged?.Invoke();
                return;
            }
            Commit();
        }

        /// <summary>
        /// Called outside a session it only forces Idle and raises no event. A binding is written
        /// only when display text was recorded; modifiers and a key code with an empty display
        /// count as nothing recorded.
        /// </summary>
        public void Commit()
        {
            if (CurrentMode != Mode.Recording)
            {
                CurrentMode = Mode.Idle;
                return;
            }
            if (Target != null && !string.IsNullOrEmpty(RecordedDisplay))
            {
                Target.Modifiers = RecordedModifiers;
                Target.VirtualKey = RecordedVirtualKey;
                Target.Display = RecordedDisplay;
                Target.Enabled = true;
                HotkeyManager.Instance.SaveItem(Target);
                try { SpeechHelper.Speak("已绑定：" + Target.Name + " " + RecordedDisplay); } catch { }
            }
            else
            {
                try { SpeechHelper.Speak("未录制到新快捷键，未修改"); } catch { }
            }
            // The session is cleared in both branches so the next session starts from zero values.
            Target = null;
            RecordedDisplay = null;
            RecordedModifiers = 0;
            RecordedVirtualKey = 0;
            CurrentMode = Mode.Idle;
            StateChanged?.Invoke();
        }

        public void Cancel()
        {
            if (CurrentMode != Mode.Recording) return;
            Target = null;
            RecordedDisplay = null;
            RecordedModifiers = 0;
            RecordedVirtualKey = 0;
            CurrentMode = Mode.Idle;
            try { SpeechHelper.Speak("已取消"); } catch { }
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Each call overwrites the previous capture, so only the last combination before commit is
        /// kept; when not recording it stores nothing and returns false.
        /// </summary>
        public bool Record(int modifiers, int virtualKey, string display)
        {
            if (CurrentMode != Mode.Recording) return false;
            RecordedModifiers = modifiers;
            RecordedVirtualKey = virtualKey;
            RecordedDisplay = display;
            StateChanged?.Invoke();
            return true;
        }

        public void Enter(HotkeyItem target)
        {
            // Switching to a different item first commits the pending one, which leaves Idle, so
            // the next check fails and a fresh session starts for target; entering the same item
            // again ends the session instead.
            if (CurrentMode == Mode.Recording && Target != null && Target != target)
                Commit();
            if (CurrentMode == Mode.Recording && Target == target)
            {
                Commit();
                return;
            }
            CurrentMode = Mode.Recording;
            Target = target;
            RecordedDisplay = null;
            RecordedModifiers = 0;
            RecordedVirtualKey = 0;
            StateChanged?.Invoke();
        }

        public void Retarget(HotkeyItem target)
        {
            if (CurrentMode != Mode.Recording) return;
            // 列表刷新后重新选中同一项（Id 相同的新对象）时保留已录制的按键
            bool sameItem = Target != null && Target.Id == target.Id;
            Target = target;
            if (sameItem) return;
            RecordedDisplay = null;
            RecordedModifiers = 0;
            RecordedVirtualKey = 0;
            StateChanged?.Invoke();
        }
    }
}
