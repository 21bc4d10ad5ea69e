/*
 * Drives the "Counterparties" screen of the debts section. Each row shows a party with its count
 * of open debts and its net remaining balance, built from the party list and the debt statuses. A
 * single form adds a new party or edits an existing one, depending on whether `_editingPartyId` is
 * set. Deletion takes two steps: `RequestDelete` stores the row, and `ConfirmDelete` removes the
 * party's debts through the service and then the party itself. Most changes end with `Reload`,
 * which rebuilds `Rows` from scratch.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.Controls;

namespace Braretor.Desktop.ViewModels;

/// <summary>Строка справочника контрагентов со сводкой по остатку долгов.</summary>
public sealed record DebtPartyRowViewModel(
    Guid Id,
    string Name,
    string KindText,
    string Contact,
    string Note,
    int OpenDebts,
    string BalanceText,
    string BalanceColor,
    bool IsArchived)
{
    /// <summary>
    /// `Contact` and `Note` are never null here, because `Reload` replaces nulls with empty
    /// strings.
    /// </summary>
    public bool HasContact => Contact.Length > 0;

    public bool HasNote => Note.Length > 0;

    /// <summary>
    /// A zero or negative count shows the "no open debts" text, and any positive count shows the
    /// number.
    /// </summary>
    public string DebtsText => OpenDebts <= 0 ? "открытых долгов нет" : $"открытых долгов: {OpenDebts}";
}

/// <summary>
///     Экран «Контрагенты», раздел «Долги»: лица и организации, с которыми ведутся долговые отношения.
/// </summary>
public partial class DebtPartiesViewModel : ViewModelBase
{
    private readonly BookSession _session;
    private readonly DebtService _service;

    public DebtPartiesViewModel(BookSession session)
    {
        _session = session;
        // The debt service shares this session, so its changes and direct `_session.Debts` calls
        // act on the same book.
        _service = new(session);
        // Выбор в форме выставляется до первой загрузки.
        _newKind = KindOptions[0];
        // Runs after `_newKind` is set, and reads `ShowArchived` at its default of false, so
        // archived parties are hidden at first.
        Reload();
    }

    public override string PageTitle => "Контрагенты";

    public override string PageSubtitle => "лица и организации с долговыми отношениями";

    public override string PageCrumb => "Справочники";

    /// <summary>Контрагенты со сводкой по долгам.</summary>
    public ObservableCollection<DebtPartyRowViewModel> Rows { get; } = [];

    /// <summary>Варианты вида контрагента.</summary>
    public IReadOnlyList<DebtPartyKindOption> KindOptions { get; } =
    [
        new(DebtPartyKind.Person, "Человек"),
        new(DebtPartyKind.Organization, "Организация")
    ];

    /// <summary>Имя в форме.</summary>
    [ObservableProperty]
    private string _newName = "";

    /// <summary>Вид в форме.</summary>
    [ObservableProperty]
    private DebtPartyKindOption _newKind;

    /// <summary>Телефон или почта в форме.</summary>
    [ObservableProperty]
    private string _newContact = "";

    /// <summary>Заметка в форме.</summary>
    [ObservableProperty]
    private string _newNote = "";

    /// <summary>Показывать архивных вместе с действующими.</summary>
    [ObservableProperty]
    private bool _showArchived;

    /// <summary>Причина последнего отказа формы.</summary>
    [ObservableProperty]
    private string? _error;

    /// <summary>Правится ли сейчас контрагент по кнопке «Изменить»: форма редактирует его вместо добавления нового.</summary>
    private Guid? _editingPartyId;

    /// <summary>
    /// A null id means the form adds a new party, and a value means it edits that party.
    /// </summary>
    public bool IsEditing => _editingPartyId is not null;

    /// <summary>Заголовок формы: «новый контрагент» или «правка контрагента».</summary>
    public string FormHeader => IsEditing ? "Правка контрагента" : "Новый контрагент";

    /// <summary>Подпись основной кнопки формы.</summary>
    public string SaveLabel => Shortcuts.WithCommit(IsEditing ? "Сохранить" : "Добавить");

    /// <summary>Контрагент, ожидающий подтверждения удаления строкой.</summary>
    [ObservableProperty]
    private DebtPartyRowViewModel? _pendingDelete;

    /// <summary>Есть ли контрагент, ждущий подтверждения удаления строкой.</summary>
    public bool HasPendingDelete => PendingDelete is not null;

    /// <summary>Строка с вопросом для выбранного контрагента.</summary>
    public string PendingDeleteText
    {
        get
        {
            var row = PendingDelete;
            if (row is null)
            {
                return "";
            }

            // The longer warning appears only when the party still has unsettled debts, since
            // `OpenDebts` counts only those.
            return row.OpenDebts <= 0
                ? $"Удалить контрагента «{row.Name}»?"
                : $"Удалить контрагента «{row.Name}»? Вместе с ним удалятся его долги, " +
                  $"а операции по ним останутся в журнале без долга.";
        }
    }

    [RelayCommand]
    private void Save()
    {
        // Clears any earlier failure, so a stale message does not survive a save that succeeds.
        Error = null;
        var name = NewName.Trim();
        if (name.Length == 0)
        {
            Error = "Укажите имя контрагента.";
            return;
        }

        // Имя держит уникальность.
        var same = _session.Debts.GetPartyByName(name);
        // A match with the party being edited is allowed, so it can keep its own name. In add mode
        // `_editingPartyId` is null, so any match is rejected.
        if (same is not null && same.Id != _editingPartyId)
        {
            Error = $"Контрагент «{same.Name}» уже есть.";
            return;
        }

        try
        {
            if (_editingPartyId is { } partyId)
            {
                var party = _session.Debts.GetParty(partyId);
                // The party was removed after editing began, so the form is only reset and nothing
                // is written.
                if (party is null)
                {
                    FinishEditing();
                    return;
                }

                party.Name = name;
                party.Kind = NewKind.Value;
                // Only the name is trimmed; the contact and note are stored exactly as typed.
                party.Contact = NewContact;
                party.Note = NewNote;
                _session.Debts.UpdateParty(party);
            }
            else
            {
                _session.Debts.AddParty(new()
                {
                    Name = name,
                    Kind = NewKind.Value,
                    Contact = NewContact,
                    Note = NewNote
                });
            }
        }
        catch (Exception ex)
        {
            // On failure the form keeps its contents and edit mode, so the user can correct the
            // input and retry.
            Error = ex.Message;
            return;
        }

        // The form is reset only after a successful write, and then the rows are rebuilt to show
        // the change.
        FinishEditing();
        Reload();
    }

    [RelayCommand]
    private void Edit(DebtPartyRowViewModel? row)
    {
        // The party is read fresh from storage, because the row is a snapshot from the last
        // `Reload`.
        if (row is null || _session.Debts.GetParty(row.Id) is not { } party)
        {
            return;
        }

        _editingPartyId = party.Id;
        NewName = party.Name;
        // Expects the party's kind to be one of the two options; `First` throws if no option
        // matches.
        NewKind = KindOptions.First(x => x.Value == party.Kind);
        NewContact = party.Contact ?? "";
        NewNote = party.Note ?? "";
        Error = null;
        // The derived form properties have no generated notifications, so they are raised here by
        // hand.
        OnEditingChanged();
    }

    [RelayCommand]
    private void CancelEdit() => FinishEditing();

    [RelayCommand]
    private void ToggleArchive(DebtPartyRowViewModel? row)
    {
        if (row is null || _session.Debts.GetParty(row.Id) is not { } party)
        {
            return;
        }

        // The flag is flipped. After the reload, a newly archived party drops out of the list
        // unless `ShowArchived` is on.
        party.IsArchived = !party.IsArchived;
        _session.Debts.UpdateParty(party);
        Reload();
    }

    [RelayCommand]
    private void RequestDelete(DebtPartyRowViewModel? row) => PendingDelete = row;

    [RelayCommand]
    private void CancelDelete() => PendingDelete = null;

    [RelayCommand]
    private void ConfirmDelete()
    {
        var row = PendingDelete;
        if (row is not null)
        {
            // Долги удаляются через сервис.
            foreach (var debt in _session.Debts.GetDebts(row.Id))
            {
                // Each debt is removed through the service before the party itself is deleted.
                _service.DeleteDebt(debt.Id);
            }

            _session.Debts.DeleteParty(row.Id);
            // If the deleted party was open in the form, the form returns to add mode.
            if (_editingPartyId == row.Id)
            {
                FinishEditing();
            }
        }

        // Cleared even when nothing was pending, which also hides the confirmation line.
        PendingDelete = null;
        Reload();
    }

    /// <summary>Создаёт контрагента по имени.</summary>
    public Core.Model.DebtParty CreateQuick(string name)
    {
        // Adds the party with only a trimmed name, reloads so the list includes it, and returns
        // the same instance to the caller.
        var party = new DebtParty { Name = name.Trim() };
        _session.Debts.AddParty(party);
        Reload();
        return party;
    }

    /// <summary>Перечитывает сводку контрагентов по долгам.</summary>
    public void Reload()
    {
        // Statuses are read once and then filtered per party, instead of being queried for each
        // party.
        var statuses = _service.GetStatuses(null, false);
        Rows.Clear();
        foreach (var party in _session.Debts.GetParties(ShowArchived))
        {
            // Settled debts are left out, so both the count and the balance cover only open debts.
            var partyDebts = statuses.Where(x => x.Debt.PartyId == party.Id && !x.IsSettled).ToList();
            // The balance is the remaining amount lent minus the remaining amount borrowed. For
            // example, 500 lent and 200 borrowed give +300, shown in the positive colour.
            var balance = partyDebts.Where(x => x.Debt.Direction == DebtDirection.Lent).Sum(x => x.RemainingBase)
                          - partyDebts.Where(x => x.Debt.Direction == DebtDirection.Borrowed).Sum(x => x.RemainingBase);
            // A zero balance shows no text but still takes the positive colour, because the colour
            // test uses `>=`.
            Rows.Add(new(party.Id, party.Name,
                party.Kind == DebtPartyKind.Organization ? "организация" : "человек",
                party.Contact ?? "", party.Note ?? "", partyDebts.Count,
                balance == decimal.Zero ? "" : DebtFormat.Signed(balance, _session.BaseCurrencyCode),
                balance >= decimal.Zero ? Palette.Positive : Palette.Negative, party.IsArchived));
        }
    }

    /// <summary>Выходит из редактирования контрагента, очищая форму.</summary>
    private void FinishEditing()
    {
        // Clearing the id is what switches `IsEditing`, `FormHeader` and `SaveLabel` back to add
        // mode.
        _editingPartyId = null;
        NewName = "";
        NewKind = KindOptions[0];
        NewContact = "";
        NewNote = "";
        OnEditingChanged();
    }

    /// <summary>Обновляет признаки режима правки формы.</summary>
    private void OnEditingChanged()
    {
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(FormHeader));
        OnPropertyChanged(nameof(SaveLabel));
    }

    /// <summary>
    /// Toggling the archive filter re-queries the parties, so the list matches the new setting.
    /// </summary>
    partial void OnShowArchivedChanged(bool value) => Reload();

    partial void OnPendingDeleteChanged(DebtPartyRowViewModel? value)
    {
        // Both derived values depend on `PendingDelete`, so the view is notified whenever it
        // changes.
        OnPropertyChanged(nameof(HasPendingDelete));
        OnPropertyChanged(nameof(PendingDeleteText));
    }
}
