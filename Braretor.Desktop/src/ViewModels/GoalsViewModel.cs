/*
 * Shows savings goals and goal-envelope charts and edits goals through a form. Reload rebuilds the
 * goal rows from the GoalService statuses, followed by the archived goals, then rebuilds the
 * charts from the goal envelopes of EnvelopeService. NewGoal or EditGoal fill the Edit* fields and
 * set IsEditing. SaveGoal parses those fields, adds or updates the goal in _session.Goals and
 * reloads, and CancelEdit only closes the form. _editingId ties the form to the goal being edited.
 * All amounts are printed in the book's base currency.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.Controls;

namespace Braretor.Desktop.ViewModels;

/// <summary>График пути целевого конверта: накоплено по месяцам и проекция к сроку.</summary>
public sealed record GoalEnvelopeChart(string Name, string ProgressText, decimal Target, IReadOnlyList<GoalChartPoint> Points);

/// <summary>Раздел «Цели»: цели накопления со счётом или ручной суммой, их статус; графики целевых конвертов.</summary>
public partial class GoalsViewModel : ViewModelBase
{
    private readonly BookSession _session;
    /// <summary>
    /// Null means SaveGoal creates a new goal. Otherwise it holds the id of the goal that EditGoal
    /// loaded into the form.
    /// </summary>
    private Guid? _editingId;

    public GoalsViewModel(BookSession session)
    {
        _session = session;
        // The lists are filled at construction, so the page has content before any command runs.
        Reload();
    }

    public override string PageTitle => "Цели";
    public override string PageSubtitle => "накопления: сумма, срок, прогресс";

    public ObservableCollection<GoalRowViewModel> Goals { get; } = [];
    public ObservableCollection<GoalEnvelopeChart> Charts { get; } = [];
    public ObservableCollection<GoalAccountOption> AccountOptions { get; } = [];

    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editTitle = "";
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private string _editTargetText = "";
    [ObservableProperty] private DateTime? _editDeadline;
    /// <summary>
    /// Choosing an account also raises a change for IsManualAmount, so the manual saved-amount
    /// field follows the selection.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsManualAmount))] private GoalAccountOption? _editAccount;
    [ObservableProperty] private string _editSavedText = "";
    [ObservableProperty] private string _editNote = "";
    [ObservableProperty] private string _error = "";

    /// <summary>Без счёта накопленное вводится вручную.</summary>
    public bool IsManualAmount => EditAccount?.Id is null;
    /// <summary>
    /// Adding to Charts does not notify this computed property, so Reload raises its change by hand
    /// once the charts are rebuilt.
    /// </summary>
    public bool HasCharts => Charts.Count > 0;

    public void Reload()
    {
        // One date is taken for both goal statuses and envelope progress, so both halves of the
        // page are computed for the same day.
        var today = DateOnly.FromDateTime(DateTime.Today);
        Goals.Clear();
        foreach (var status in new GoalService(_session).GetStatuses(today))
            Goals.Add(BuildRow(status));
        // Архивные цели идут в конце; GoalService их не считает, показывается сохранённая сумма.
        foreach (var goal in _session.Goals.GetAll(includeArchived: true).Where(g => g.IsArchived))
            Goals.Add(new GoalRowViewModel(goal.Id, goal.Name, $"{Money(goal.SavedAmount)} из {Money(goal.TargetAmount)}",
                "в архиве", Math.Clamp((double)(goal.SavedAmount / goal.TargetAmount), 0, 1), goal.SavedAmount >= goal.TargetAmount,
                Palette.Neutral, true));

        // Charts are cleared and rebuilt in full on every reload.
        Charts.Clear();
        var envelopes = new EnvelopeService(_session);
        foreach (var status in envelopes.GetOverview(today).Envelopes.Where(s => s.Envelope.IsGoal))
        {
            // Goal envelopes that return no progress get no chart.
            if (envelopes.GetGoalProgress(status.Envelope.Id, today) is not { } progress) continue;
            // The text grows from optional parts, e.g. "… к 31.12.2025 · нужно 5 000,00 RUB в
            // месяц · отстаёт от плана". A reached goal never shows the behind-plan note.
            var text = $"{Money(progress.Balance)} из {Money(progress.Target)} к {progress.Deadline:dd.MM.yyyy}"
                + (progress.MonthlyContribution is { } monthly ? $" · нужно {Money(monthly)} в месяц" : "")
                + (progress.IsReached ? " · цель достигнута" : progress.IsBehind ? " · отстаёт от плана" : "");
            Charts.Add(new GoalEnvelopeChart(status.CategoryName, text, progress.Target,
                progress.Points.Select(p => new GoalChartPoint(p.Month, p.Planned, p.Actual)).ToList()));
        }
        // HasCharts is derived from Charts, so it must be raised after the loop.
        OnPropertyChanged(nameof(HasCharts));
    }

    private GoalRowViewModel BuildRow(GoalStatus s)
    {
        // The first detail is the account name or the manual-amount mark. Optional parts follow,
        // and all of them are joined with " · ".
        var details = new List<string> { s.AccountName is { } account ? "счёт " + account : "сумма вручную" };
        // A negative DaysLeft means the deadline has passed, so only the date and "прошёл" are
        // shown.
        if (s.Goal.TargetDate is { } deadline)
            details.Add(s.DaysLeft >= 0 ? $"срок {deadline:dd.MM.yyyy} (дней: {s.DaysLeft})" : $"срок {deadline:dd.MM.yyyy} прошёл");
        if (s.RequiredMonthly is { } required) details.Add($"нужно {Money(required)} в месяц");
        if (!s.IsCompleted) details.Add($"темп {Money(s.MonthlyPace)} в месяц");
        if (s.ForecastDate is { } forecast) details.Add($"прогноз {forecast:dd.MM.yyyy}");
        // The first matching rule wins: completed, then overdue, then a required monthly amount
        // above the current pace, e.g. 5 000 needed against a pace of 3 000 gives Warning, and
        // otherwise Accent.
        var color = s.IsCompleted ? Palette.Positive
            : s.DaysLeft < 0 ? Palette.Negative
            : s.RequiredMonthly is { } need && need > s.MonthlyPace ? Palette.Warning
            : Palette.Accent;
        // The percentage uses the "0" format, so a Fraction of 0.456 prints as "46 %". The final
        // false contrasts with the true that Reload passes for archived rows.
        return new GoalRowViewModel(s.Goal.Id, s.Goal.Name,
            $"{Money(s.Saved)} из {Money(s.Goal.TargetAmount)} · {s.Fraction * 100:0} %" + (s.IsCompleted ? " · достигнута" : $" · осталось {Money(s.Remaining)}"),
            string.Join(" · ", details), s.Fraction, s.IsCompleted, color, false);
    }

    [RelayCommand]
    private void NewGoal()
    {
        // Accounts are loaded first, so index 0, the no-account option, exists before it is
        // selected.
        LoadAccounts();
        _editingId = null;
        EditTitle = "Новая цель";
        EditName = "";
        EditTargetText = "";
        EditDeadline = null;
        // A new goal starts with no account, so its saved amount is entered by hand.
        EditAccount = AccountOptions[0];
        EditSavedText = "";
        EditNote = "";
        Error = "";
        IsEditing = true;
    }

    [RelayCommand]
    private void EditGoal(GoalRowViewModel row)
    {
        // Archived goals are searched as well, so they can be edited too. If the id is no longer
        // found, the form does not open.
        var goal = _session.Goals.GetAll(includeArchived: true).FirstOrDefault(g => g.Id == row.Id);
        if (goal is null) return;
        LoadAccounts();
        _editingId = goal.Id;
        EditTitle = "Цель «" + goal.Name + "»";
        EditName = goal.Name;
        // Invariant culture writes a point as the decimal mark, and TryParseMoney reads that back.
        EditTargetText = goal.TargetAmount.ToString(CultureInfo.InvariantCulture);
        EditDeadline = goal.TargetDate?.ToDateTime(TimeOnly.MinValue);
        // If the goal's account is not among the listed accounts, the no-account option is
        // selected instead.
        EditAccount = AccountOptions.FirstOrDefault(o => o.Id == goal.AccountId) ?? AccountOptions[0];
        EditSavedText = goal.SavedAmount.ToString(CultureInfo.InvariantCulture);
        EditNote = goal.Note ?? "";
        Error = "";
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // The fields are left as they are, because NewGoal and EditGoal overwrite all of them next
        // time.
        IsEditing = false;
        Error = "";
    }

    /// <summary>Сохраняет цель; правила — GoalRules.</summary>
    [RelayCommand]
    private void SaveGoal()
    {
        // On a parse error the message is set and the form stays open.
        if (!TryParseMoney(EditTargetText, out var target)) { Error = "Целевая сумма — число."; return; }
        var saved = 0m;
        // Blank saved text counts as 0. It is parsed only in manual mode.
        if (IsManualAmount && EditSavedText.Trim().Length > 0 && !TryParseMoney(EditSavedText, out saved))
        {
            Error = "Накопленная сумма — число.";
            return;
        }
        // The goal is read again by id. If it is gone, existing is null and the goal is added as a
        // new one.
        var existing = _editingId is { } id ? _session.Goals.GetAll(includeArchived: true).FirstOrDefault(g => g.Id == id) : null;
        // Name and TargetAmount are placeholders that are overwritten just below. StartDate is set
        // only for new goals.
        var goal = existing ?? new Goal { Name = "", TargetAmount = 0m, StartDate = DateOnly.FromDateTime(DateTime.Today) };
        goal.Name = EditName.Trim();
        goal.TargetAmount = target;
        goal.TargetDate = EditDeadline is { } deadline ? DateOnly.FromDateTime(deadline) : null;
        goal.AccountId = EditAccount?.Id;
        // A goal tied to an account is stored with a SavedAmount of 0.
        goal.SavedAmount = IsManualAmount ? saved : 0m;
        // A blank note is stored as null, and any other note is trimmed.
        goal.Note = string.IsNullOrWhiteSpace(EditNote) ? null : EditNote.Trim();
        // Add and Update report rule violations as ArgumentException. The message is shown in the
        // form, which stays open.
        try
        {
            if (existing is null) _session.Goals.Add(goal);
            else _session.Goals.Update(goal);
        }
        catch (ArgumentException x)
        {
            // This removes the " (Parameter 'x')" suffix that ArgumentException appends to Message
            // when ParamName is set, leaving only the readable sentence.
            Error = x.Message.Replace($" (Parameter '{x.ParamName}')", "");
            return;
        }
        // Only a successful save closes the form and reloads the lists.
        IsEditing = false;
        Error = "";
        Reload();
    }

    [RelayCommand]
    private void ToggleArchive(GoalRowViewModel row)
    {
        // The flag is flipped from the row's state. After Reload, the goal moves between the
        // active block and the archived tail.
        _session.Goals.SetArchived(row.Id, !row.IsArchived);
        Reload();
    }

    private void LoadAccounts()
    {
        AccountOptions.Clear();
        // The first option is always the null-Id entry, and NewGoal and EditGoal rely on it being
        // at index 0.
        AccountOptions.Add(new GoalAccountOption(null, "— без счёта, сумма вручную —"));
        foreach (var account in _session.Accounts.GetAll())
            AccountOptions.Add(new GoalAccountOption(account.Id, account.DisplayName));
    }

    /// <summary>
    /// The decimal count comes from the currency's minor units, e.g. 2 gives format "N2", so 1234.5
    /// prints as "1 234,50 RUB" in a Russian culture.
    /// </summary>
    private string Money(decimal amount) =>
        amount.ToString("N" + CurrencyInfo.Get(_session.BaseCurrencyCode).MinorUnits, CultureInfo.CurrentCulture) + " " + _session.BaseCurrencyCode;

    /// <summary>
    /// Spaces are removed and a comma becomes a point before invariant parsing, e.g. "1 234,50"
    /// becomes "1234.50" and parses to 1234.50.
    /// </summary>
    private static bool TryParseMoney(string text, out decimal value) =>
        decimal.TryParse(text.Trim().Replace(" ", "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}
