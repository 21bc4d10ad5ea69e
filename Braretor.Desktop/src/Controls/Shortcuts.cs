/*
 * Provides keyboard shortcuts for the desktop UI, using Command-based chords on macOS and Control
 * or Alt chords elsewhere, from one OS check made when the type loads. Predicate methods test a
 * KeyEventArgs against those chords. Label properties render the same chords as display text for
 * buttons, tooltips and hints. Bind adds a KeyBinding to a control. Setting the CommitCommand
 * attached property on a control replaces its primary-modifier+Enter binding with one that invokes
 * the new command.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Braretor.Desktop.Controls;

public static class Shortcuts
{
    /// <summary>
    /// Changes to this property are handled in the static constructor, which rebuilds the control's
    /// commit key binding.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> CommitCommandProperty =
        AvaloniaProperty.RegisterAttached<Control, ICommand?>("CommitCommand", typeof(Shortcuts));

    /// <summary>На macOS основной modifier — ⌘, навигация — ⌥⌘.</summary>
    public static bool IsMac { get; } = OperatingSystem.IsMacOS();

    public static KeyModifiers PrimaryModifier => IsMac ? KeyModifiers.Meta : KeyModifiers.Control;
    /// <summary>
    /// On macOS cycling needs both ⌘ and ⌥, so it differs from the primary ⌘ chord; elsewhere it is
    /// the same Control key.
    /// </summary>
    public static KeyModifiers CycleModifier => IsMac ? (KeyModifiers.Meta | KeyModifiers.Alt) : KeyModifiers.Control;
    public static KeyModifiers HistoryModifier => IsMac ? KeyModifiers.Meta : KeyModifiers.Alt;

    /// <summary>
    /// HasFlag requires every requested flag but allows extra ones, so on Windows Ctrl+Shift+Enter
    /// still passes IsCommit.
    /// </summary>
    private static bool HasModifiers(KeyEventArgs e, KeyModifiers modifiers) =>
        e.KeyModifiers.HasFlag(modifiers);

    public static bool IsCommit(KeyEventArgs e) =>
        HasModifiers(e, PrimaryModifier) && e.Key == Key.Enter;

    /// <summary>
    /// Any index other than 1 or 2 is treated as 3, so IsMode(e, 0) tests for the 3 key; top-row
    /// and numpad digits both match.
    /// </summary>
    public static bool IsMode(KeyEventArgs e, int index) =>
        (HasModifiers(e, PrimaryModifier) && e.Key == (index == 1 ? Key.D1 : index == 2 ? Key.D2 : Key.D3)) ||
        (HasModifiers(e, PrimaryModifier) && e.Key == (index == 1 ? Key.NumPad1 : index == 2 ? Key.NumPad2 : Key.NumPad3));

    public static bool IsCycle(KeyEventArgs e) =>
        HasModifiers(e, CycleModifier) && e.Key == (IsMac ? Key.Right : Key.Tab);

    /// <summary>
    /// The bracket keys on macOS and PageUp/PageDown elsewhere match the PrevDay and NextDay labels
    /// below.
    /// </summary>
    public static bool IsPrevPage(KeyEventArgs e) =>
        HasModifiers(e, PrimaryModifier) && e.Key == (IsMac ? Key.OemOpenBrackets : Key.PageUp);

    public static bool IsNextPage(KeyEventArgs e) =>
        HasModifiers(e, PrimaryModifier) && e.Key == (IsMac ? Key.OemCloseBrackets : Key.PageDown);

    /// <summary>
    /// On Windows this is Ctrl+Up, since CycleModifier equals Control there.
    /// </summary>
    public static bool IsPrevInList(KeyEventArgs e) =>
        HasModifiers(e, CycleModifier) && e.Key == Key.Up;

    public static bool IsNextInList(KeyEventArgs e) =>
        HasModifiers(e, CycleModifier) && e.Key == Key.Down;

    // ── Labels ───────────────────────────────────────────────────────────────
    public static string Commit => IsMac ? "⌘↩" : "Ctrl+Enter";
    public static string PrevDay => IsMac ? "⌘[" : "Ctrl+PgUp";
    public static string NextDay => IsMac ? "⌘]" : "Ctrl+PgDn";
    public static string Days => IsMac ? "⌘[ / ⌘]" : "Ctrl+PgUp/PgDn";
    public static string Accounts => IsMac ? "⌘⌥↑/↓" : "Ctrl+↑/↓";
    public static string Modes => IsMac ? "⌘1/2/3" : "Ctrl+1/2/3";
    public static string ModeCycle => IsMac ? "⌘⌥→" : "Ctrl+Tab";
    public static string Back => IsMac ? "⌘←" : "Alt+←";
    public static string Forward => IsMac ? "⌘→" : "Alt+→";
    public static string ZoomIn => IsMac ? "⌘+" : "Ctrl++";
    public static string ZoomOut => IsMac ? "⌘−" : "Ctrl+−";
    public static string ZoomReset => IsMac ? "⌘0" : "Ctrl+0";

    /// <summary>
    /// For example, on Windows WithCommit("Сохранить") yields "Сохранить · Ctrl+Enter".
    /// </summary>
    public static string WithCommit(string label) => label + " · " + Commit;

    public static string SaveWithCommit => WithCommit("Сохранить");
    public static string AddTradeWithCommit => WithCommit("Добавить сделку");
    public static string CreateWithCommit => WithCommit("Создать");
    public static string SavePrecisionWithCommit => WithCommit("Сохранить точность");
    public static string PrevDayTip => "Предыдущий день (" + PrevDay + ")";
    public static string NextDayTip => "Следующий день (" + NextDay + ")";
    public static string ZoomInTip => "Увеличить (" + ZoomIn + ")";
    public static string ZoomOutTip => "Уменьшить (" + ZoomOut + ")";
    public static string ZoomResetTip => "100 % (" + ZoomReset + ")";
    public static string BackTip => "Назад (" + Back + ")";
    public static string ForwardTip => "Вперёд (" + Forward + ")";
    public static string DaysAccountsHint => Days + " дни · " + Accounts + " счёт";
    public static string ModesHint => Modes + " · " + ModeCycle;

    public static string DayReviewHint =>
        $"{Commit} — провести · {Modes} — вид · {ModeCycle} — по кругу · {Days} — дни · {Accounts} — счёт · Esc — отмена правки";

    /// <summary>
    /// Each call adds a new binding without checking for an existing one with the same gesture;
    /// only a null target is rejected.
    /// </summary>
    public static void Bind(Control target, Key key, KeyModifiers modifiers, ICommand command)
    {
        ArgumentNullException.ThrowIfNull(target);
        target.KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(key, modifiers),
            Command = command
        });
    }

    public static void SetCommitCommand(Control element, ICommand? value)
    {
        element.SetValue(CommitCommandProperty, value);
    }

    public static ICommand? GetCommitCommand(Control element)
    {
        return element.GetValue(CommitCommandProperty);
    }

    static Shortcuts()
    {
        CommitCommandProperty.Changed.AddClassHandler<Control>((element, args) =>
        {
            // The loop walks backwards so that RemoveAt does not shift entries that are still to
            // be visited.
            for (var index = element.KeyBindings.Count - 1; index >= 0; index--)
            {
                var gesture = element.KeyBindings[index].Gesture;
                // Modifiers are compared with exact equality here, unlike HasModifiers. Only
                // bindings with exactly the primary modifier are removed, including ones added by
                // other Bind calls.
                if (gesture is not null && gesture.Key == Key.Enter && gesture.KeyModifiers == PrimaryModifier)
                    element.KeyBindings.RemoveAt(index);
            }

            // A null or non-command new value leaves the control with no commit binding after the
            // removal above.
            if (args.NewValue is ICommand command)
                Bind(element, Key.Enter, PrimaryModifier, command);
        });
    }
}
