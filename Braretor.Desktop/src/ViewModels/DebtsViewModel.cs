/*
 * Shows the debt list page and lets the user edit, close or delete debts. Reload takes every debt
 * status, filters them by direction and settled state into Rows, and computes totals and the
 * header balance from all unsettled debts, whatever the filters. Each save, close toggle or
 * confirmed delete ends with Reload. Editing keeps the edited debt's id and text fields. Deletion
 * goes through PendingDelete as a separate confirmation step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core.Model;
using Braretor.Data;

namespace Braretor.Desktop.ViewModels;

/// <summary>Строка списка долгов: готовые к показу тексты, цвет стороны и полоса погашения.</summary>
public sealed record DebtRowViewModel(
	Guid Id,
	string PartyName,
	string DirectionText,
	string DirectionColor,
	string AmountText,
	string BaseAmountText,
	string RepaidText,
	string RemainingText,
	GridLength Bar,
	GridLength Leftover,
	string DateText,
	string DueText,
	string Comment,
	bool IsSettled,
	string StateText);

/// <summary>Справочник долгов — то, что нам должны, и то, что мы должны, с остатками.</summary>
public partial class DebtsViewModel : ViewModelBase
{
	private readonly BookSession session;
	private readonly DebtService debts;
	/// <summary>
	/// Holds the id of the debt open in the editor, with null meaning none. It is a plain field, so
	/// each change must be followed by NotifyEditChanged so that IsEditing and EditHeader refresh.
	/// </summary>
	private Guid? debtBeingEdited;

	public DebtsViewModel(BookSession session)
	{
		this.session = session;
		debts = new DebtService(session);
		// This sets the backing field, not the property, so the change handler does not run.
		// Reload below needs a non-null SelectedDirection, and the "Все долги" option has a null
		// Value.
		selectedDirection = DirectionFilters[0];
		Reload();
	}

	public override string PageTitle => "Долги";

	public override string PageCrumb => "Справочники";

	public override string PageValueLabel => "сальдо";

	public ObservableCollection<DebtRowViewModel> Rows { get; } = [];

	public IReadOnlyList<DebtDirectionOption> DirectionFilters { get; } =
	[
		new(null, "Все долги"),
		new(DebtDirection.Borrowed, "Я должен"),
		new(DebtDirection.Lent, "Мне должны")
	];

	[ObservableProperty]
	private DebtDirectionOption selectedDirection;
	/// <summary>
	/// Any filter change rebuilds both the rows and the totals.
	/// </summary>
	partial void OnSelectedDirectionChanged(DebtDirectionOption value) => Reload();

	[ObservableProperty]
	private bool showSettled;
	partial void OnShowSettledChanged(bool value) => Reload();

	[ObservableProperty]
	private string totalsText = "";

	// Промежуточные итоги шапки долгов — текст и цвет по сальдо.
	public string BalanceValueText { get; private set; } = "";

	public string BalanceValueColor { get; private set; } = Palette.Accent;

	public override string PageValueText => BalanceValueText;

	public override string PageValueColor => BalanceValueColor;

	[ObservableProperty]
	private string? error;

	public void Reload()
	{
		var all = debts.GetStatuses(null);
		// A null direction matches every debt. Settled debts pass only when ShowSettled is on.
		var shown = all
			.Where(d => SelectedDirection.Value is not { } direction || d.Debt.Direction == direction)
			.Where(d => ShowSettled || !d.IsSettled)
			.ToList();

		Rows.Clear();
		foreach (var debt in shown)
		{
			Rows.Add(BuildRow(debt));
		}

		var oweBase = all.Where(d => !d.IsSettled && d.Debt.Direction == DebtDirection.Borrowed).Sum(d => d.RemainingBase);
		var owedBase = all.Where(d => !d.IsSettled && d.Debt.Direction == DebtDirection.Lent).Sum(d => d.RemainingBase);
		TotalsText = $"Я должен: {Money(oweBase)} · " +
			$"Мне должны: {Money(owedBase)} · " +
			$"Сальдо: {DebtFormat.Signed(owedBase - oweBase, session.BaseCurrencyCode)}";

		// Промежуточные итоги шапки долгов.
		var balanceBase = owedBase - oweBase;
		BalanceValueText = DebtFormat.Signed(balanceBase, session.BaseCurrencyCode);
		// A zero balance counts as positive and takes the positive colour.
		BalanceValueColor = balanceBase >= 0 ? Palette.Positive : Palette.Negative;
		NotifyPageHeaderChanged();
	}

	private DebtRowViewModel BuildRow(DebtStatus status)
	{
		var debt = status.Debt;
		var owed = debt.Direction == DebtDirection.Lent;
		var amount = DebtFormat.Money(debt.Amount, debt.CurrencyCode);
		// A debt in the base currency gets an empty base-amount text. Only foreign-currency debts
		// show the ≈ equivalent.
		var baseAmount = debt.CurrencyCode == session.BaseCurrencyCode
			? ""
			: $"≈ {Money(debt.BaseAmount)}";
		var repaid = DebtFormat.Money(status.Repaid, debt.CurrencyCode);
		var remaining = DebtFormat.Money(status.Remaining, debt.CurrencyCode);
		// The two star widths always add up to 1. With Progress 0.25, the filled part takes a
		// quarter of the row and the leftover takes three quarters.
		var bar = new GridLength(status.Progress, GridUnitType.Star);
		var leftover = new GridLength(1 - status.Progress, GridUnitType.Star);
		var date = debt.Date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture);
		var due = debt.DueDate is { } d ? "до " + d.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture) : "";
		var comment = debt.Comment ?? "";
		// A settled debt that is closed but still has a remainder reads as closed by hand. Other
		// settled debts read as repaid. An unsettled debt reads as partly repaid once anything has
		// been repaid.
		var state = status.IsSettled
			? (debt.IsClosed && status.Remaining > 0 ? "закрыт вручную" : "погашен")
			: (status.Repaid > 0 ? "частично погашен" : "не погашен");
		var directionText = owed ? "мне должны" : "я должен";
		var directionColor = owed ? Palette.Positive : Palette.Negative;

		return new DebtRowViewModel(debt.Id, status.PartyName, directionText, directionColor, amount, baseAmount,
			repaid, remaining, bar, leftover, date, due, comment, status.IsSettled, state);
	}

	private string Money(decimal amount) => DebtFormat.Money(amount, session.BaseCurrencyCode);

	// --- Правка -------------------------------------------------------------

	[ObservableProperty]
	private string editDueDate = "";

	[ObservableProperty]
	private string editComment = "";

	public bool IsEditing => debtBeingEdited is not null;

	/// <summary>
	/// The header is empty both when nothing is being edited and when the edited debt is no longer
	/// found.
	/// </summary>
	public string EditHeader =>
		debtBeingEdited is not { } id || session.Debts.GetDebt(id) is not { } debt
			? ""
			: $"Долг от {debt.Date:dd.MM.yyyy}";

	private void NotifyEditChanged()
	{
		OnPropertyChanged(nameof(IsEditing));
		OnPropertyChanged(nameof(EditHeader));
	}

	[RelayCommand]
	private void Edit(DebtRowViewModel? row)
	{
		// If the debt behind the row no longer exists, the command does nothing.
		if (row is null || session.Debts.GetDebt(row.Id) is not { } debt)
		{
			return;
		}

		debtBeingEdited = debt.Id;
		EditDueDate = debt.DueDate is { } d ? d.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture) : "";
		EditComment = debt.Comment ?? "";
		Error = null;
		NotifyEditChanged();
	}

	[RelayCommand]
	private void CancelEdit()
	{
		debtBeingEdited = null;
		EditDueDate = "";
		EditComment = "";
		NotifyEditChanged();
	}

	[RelayCommand]
	private void SaveEdit()
	{
		Error = null;

		// If the edited debt has disappeared, the editor just closes.
		if (debtBeingEdited is not { } id || session.Debts.GetDebt(id) is not { } debt)
		{
			CancelEdit();
			return;
		}

		DateOnly? due = null;
		// A blank field clears the due date. Otherwise the text must match dd.MM.yyyy exactly.
		if (EditDueDate.Trim().Length > 0)
		{
			if (!DateTime.TryParseExact(EditDueDate.Trim(), "dd.MM.yyyy",
				System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var d))
			{
				Error = "Срок возврата — датой вида дд.ММ.гггг.";
				// Returning here leaves the editor open and the debt untouched.
				return;
			}
			due = DateOnly.FromDateTime(d);
		}

		debt.DueDate = due;
		debt.Comment = EditComment;

		try
		{
			session.Debts.UpdateDebt(debt);
		}
		catch (Exception e)
		{
			// The editor stays open with the message so the input can be corrected; without the
			// «(Parameter '…')» tail the rule's own text is shown.
			Error = e is ArgumentException a ? a.Message.Replace($" (Parameter '{a.ParamName}')", "") : e.Message;
			return;
		}

		// The editor closes and the list refreshes only after the update succeeds.
		CancelEdit();
		Reload();
	}

	[RelayCommand]
	private void ToggleClosed(DebtRowViewModel? row)
	{
		if (row is null || session.Debts.GetDebt(row.Id) is not { } debt)
		{
			return;
		}

		// This flips the closed flag. Reload then recomputes settled state and the row texts.
		session.Debts.SetClosed(debt.Id, !debt.IsClosed);
		Reload();
	}

	// --- Удаление -----------------------------------------------------------

	[ObservableProperty]
	private DebtRowViewModel? pendingDelete;
	/// <summary>
	/// HasPendingDelete and PendingDeleteText are computed from PendingDelete, so both are
	/// announced whenever it changes.
	/// </summary>
	partial void OnPendingDeleteChanged(DebtRowViewModel? value)
	{
		OnPropertyChanged(nameof(HasPendingDelete));
		OnPropertyChanged(nameof(PendingDeleteText));
	}

	public bool HasPendingDelete => PendingDelete is not null;

	public string PendingDeleteText =>
		PendingDelete is not { } row
			? ""
			: $"Удалить долг «{row.PartyName}» на {row.AmountText}? Вместе с ним из журнала уйдут все его операции — и возникновение, и возвраты.";

	[RelayCommand]
	private void RequestDelete(DebtRowViewModel? row) => PendingDelete = row;

	[RelayCommand]
	private void CancelDelete() => PendingDelete = null;

	[RelayCommand]
	private void ConfirmDelete()
	{
		if (PendingDelete is { } row)
		{
			// The debt is removed through DebtService, which per the prompt also removes its
			// journal operations.
			debts.DeleteDebt(row.Id);
			// Closing the editor stops it from pointing at a removed id, so a later SaveEdit will
			// not look for it.
			if (debtBeingEdited == row.Id)
			{
				CancelEdit();
			}
		}

		// The prompt is cleared and the list reloaded even when nothing was pending.
		PendingDelete = null;
		Reload();
	}
}
