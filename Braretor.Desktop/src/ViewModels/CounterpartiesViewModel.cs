/*
 * Maintains a two-level tree of counterparties through the session's repository. Reload rebuilds
 * the flat Rows list: roots first, each followed by its children unless collapsed, then any
 * children whose parent was not loaded. It also rebuilds the parent choices. One form serves both
 * adding and editing, with the mode held in _editingId; Save, Edit and CancelEdit switch that mode
 * and announce the labels that depend on it. Drag-and-drop calls MoveBefore, which renumbers the
 * target sibling group in one call. Changes end with Reload so the rows reflect the repository.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.Controls;

namespace Braretor.Desktop.ViewModels;

/// <summary>
///     Справочник «Адресаты»: отправители и получатели в операциях, два уровня.
///     Порядок и родителя меняет перетаскивание строки (<see cref="MoveBefore"/>).
/// </summary>
public partial class CounterpartiesViewModel : ViewModelBase
{
    private readonly BookSession _session;

    // Свёрнутые адресаты первого уровня: их вложенные не показываются.
    private readonly HashSet<Guid> _collapsed = [];

    // null — форма добавляет нового адресата; иначе — id правимого
    private Guid? _editingId;

    public CounterpartiesViewModel(BookSession session)
    {
        _session = session;
        Reload();
    }

    public override string PageTitle => "Адресаты";

    public override string PageSubtitle => "отправители и получатели в операциях";

    public override string PageCrumb => "Справочники";

    /// <summary>Адресаты первого уровня, под развёрнутыми — вложенные.</summary>
    public ObservableCollection<CounterpartyRowViewModel> Rows { get; } = [];

    /// <summary>Куда поместить адресата: верхний уровень или под адресата первого уровня.</summary>
    public ObservableCollection<ParentOption> ParentOptions { get; } = [];

    [ObservableProperty] private bool _showArchived;

    [ObservableProperty] private string _newName = "";

    [ObservableProperty] private ParentOption? _selectedParent;

    [ObservableProperty] private string? _error;

    public bool IsEditing => _editingId is not null;

    public string FormHeader => IsEditing ? "Правка адресата" : "Новый адресат";

    public string SaveLabel => Shortcuts.WithCommit(IsEditing ? "Сохранить" : "Добавить");

    /// <summary>
    /// Toggling archived visibility re-reads the tree. Parent choices exclude archived roots either
    /// way.
    /// </summary>
    partial void OnShowArchivedChanged(bool value) => Reload();

    [RelayCommand]
    private void Save()
    {
        Error = null;
        var name = NewName.Trim();
        if (name.Length == 0)
        {
            Error = "Укажите имя адресата.";
            return;
        }

        var parentId = SelectedParent?.Id;
        // Archived entries are read too, so the sort order and the child check see every
        // counterparty.
        var all = _session.Counterparties.GetAll(true);
        // Новый или перенесённый адресат встаёт последним среди новых соседей.
        var nextOrder = all.Where(c => c.ParentId == parentId).Select(c => c.SortOrder + 1).DefaultIfEmpty(0).Max();
        try
        {
            if (_editingId is { } id)
            {
                // If the edited entry has vanished meanwhile, the form resets and the list
                // refreshes without saving.
                if (all.FirstOrDefault(c => c.Id == id) is not { } counterparty)
                {
                    CancelEdit();
                    Reload();
                    return;
                }

                // Два уровня: адресат с вложенными остаётся на первом уровне.
                if (parentId is not null && all.Any(c => c.ParentId == id))
                {
                    Error = "У адресата есть вложенные — он может быть только первого уровня.";
                    return;
                }

                // Order is reassigned only when the parent changes, so a plain rename keeps the
                // current position.
                if (counterparty.ParentId != parentId)
                {
                    counterparty.ParentId = parentId;
                    counterparty.SortOrder = nextOrder;
                }

                counterparty.Name = name;
                _session.Counterparties.Update(counterparty);
            }
            else
            {
                _session.Counterparties.Add(new Counterparty { Name = name, ParentId = parentId, SortOrder = nextOrder });
            }
        }
        catch (Exception ex)
        {
            // A repository error is shown in the form and leaves it in its current mode.
            Error = ex.Message;
            return;
        }

        CancelEdit();
        Reload();
    }

    [RelayCommand]
    private void Edit(CounterpartyRowViewModel? row)
    {
        if (row is null || _session.Counterparties.GetById(row.Id) is not { } counterparty)
        {
            return;
        }

        _editingId = counterparty.Id;
        NewName = counterparty.Name;
        Error = null;
        NotifyEditChanged();
        // The options are rebuilt after _editingId is set, so the edited counterparty is not
        // offered as its own parent.
        ReloadParentOptions();
        // If the current parent is not among the options, for example because it is archived, the
        // top level is selected.
        SelectedParent = ParentOptions.FirstOrDefault(p => p.Id == counterparty.ParentId) ?? ParentOptions[0];
    }

    [RelayCommand]
    private void CancelEdit()
    {
        _editingId = null;
        NewName = "";
        Error = null;
        SelectedParent = null;
        NotifyEditChanged();
        // The options are rebuilt so the previously edited counterparty reappears as a possible
        // parent.
        ReloadParentOptions();
    }

    [RelayCommand]
    private void ToggleArchive(CounterpartyRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        _session.Counterparties.SetArchived(row.Id, !row.IsArchived);
        Reload();
    }

    /// <summary>Удаляет адресата; база не даёт удалить того, кто указан в операциях или имеет вложенных.</summary>
    [RelayCommand]
    private void Delete(CounterpartyRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        Error = null;
        try
        {
            _session.Counterparties.Delete(row.Id);
        }
        catch (SqliteException)
        {
            // The message is chosen after the failure by checking for children. Otherwise, use in
            // operations is assumed.
            Error = _session.Counterparties.GetAll(true).Any(c => c.ParentId == row.Id)
                ? $"Адресата «{row.Name}» нельзя удалить: под ним есть вложенные адресаты."
                : $"Адресата «{row.Name}» нельзя удалить: он указан в операциях. Его можно отправить в архив.";
            return;
        }

        // A deleted entry must not stay open in the form.
        if (_editingId == row.Id)
        {
            CancelEdit();
        }

        Reload();
    }

    [RelayCommand]
    private void ToggleExpand(CounterpartyRowViewModel? row)
    {
        if (row is null || !row.CanExpand)
        {
            return;
        }

        // Remove returns false for an expanded row, so this one call toggles both ways.
        if (!_collapsed.Remove(row.Id))
        {
            _collapsed.Add(row.Id);
        }

        Reload();
    }

    /// <summary>
    ///     Перетаскивание: ставит адресата перед строкой <paramref name="beforeId"/> — к её соседям и
    ///     её родителю; null — в конец первого уровня. Порядок соседей сохраняется одной транзакцией.
    /// </summary>
    public void MoveBefore(Guid id, Guid? beforeId)
    {
        Error = null;
        var all = _session.Counterparties.GetAll(true);
        // Dropping an entry onto itself, or moving an entry that is no longer present, does
        // nothing.
        if (id == beforeId || all.FirstOrDefault(c => c.Id == id) is not { } moved)
        {
            return;
        }

        // A beforeId that is not found counts as null, which moves the entry to the end of the top
        // level.
        var before = beforeId is { } b ? all.FirstOrDefault(c => c.Id == b) : null;
        // The moved entry takes the parent of the target row. With no target, it goes to the top
        // level.
        var parentId = before?.ParentId;
        if (parentId is not null && all.Any(c => c.ParentId == id))
        {
            Error = "У адресата есть вложенные — он может быть только первого уровня.";
            return;
        }

        var siblings = all.Where(c => c.ParentId == parentId && c.Id != id).ToList();
        // The entry is inserted at the target's index among the siblings that exclude it. For
        // example, with siblings A, B and C, moving C before B gives A, C, B.
        siblings.Insert(before is null ? siblings.Count : siblings.FindIndex(c => c.Id == before.Id), moved);
        // Each sibling in the new group is written with this parent and a dense index 0, 1, 2…,
        // which replaces any gaps or repeats in the old orders.
        _session.Counterparties.SetOrder(siblings.Select((c, index) => (c.Id, parentId, index)).ToList());
        Reload();
    }

    /// <summary>Перечитывает дерево адресатов и список родителей.</summary>
    public void Reload()
    {
        var all = _session.Counterparties.GetAll(ShowArchived);
        var ids = all.Select(c => c.Id).ToHashSet();
        // Children are grouped by parent id, and the lookup keeps the repository's order within
        // each group.
        var children = all.Where(c => c.ParentId.HasValue).ToLookup(c => c.ParentId!.Value);
        Rows.Clear();
        foreach (var root in all.Where(c => c.ParentId is null))
        {
            var expanded = !_collapsed.Contains(root.Id);
            Rows.Add(new CounterpartyRowViewModel(root.Id, null, root.Name, false, root.IsArchived,
                children[root.Id].Any(), expanded));
            if (!expanded)
            {
                continue;
            }

            foreach (var child in children[root.Id])
            {
                Rows.Add(new CounterpartyRowViewModel(child.Id, child.ParentId, child.Name, true, child.IsArchived, false, false));
            }
        }

        // Вложенные архивного (скрытого) родителя идут в конце.
        foreach (var orphan in all.Where(c => c.ParentId is { } parent && !ids.Contains(parent)))
        {
            // These rows are added whatever the collapse state is.
            Rows.Add(new CounterpartyRowViewModel(orphan.Id, orphan.ParentId, orphan.Name, true, orphan.IsArchived, false, false));
        }

        ReloadParentOptions();
    }

    private void ReloadParentOptions()
    {
        // The current choice is restored by id after rebuilding. If it has disappeared, the top
        // level is selected.
        var keep = SelectedParent?.Id;
        ParentOptions.Clear();
        ParentOptions.Add(new ParentOption(null, "— первый уровень —"));
        // Only active roots are offered, which keeps the tree two levels deep. The edited entry is
        // left out so it cannot become its own parent.
        foreach (var root in _session.Counterparties.GetAll(false).Where(c => c.ParentId is null && c.Id != _editingId))
        {
            ParentOptions.Add(new ParentOption(root.Id, root.Name));
        }

        SelectedParent = ParentOptions.FirstOrDefault(p => p.Id == keep) ?? ParentOptions[0];
    }

    private void NotifyEditChanged()
    {
        // These values derive from _editingId, a plain field, so their changes must be announced
        // by hand.
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(FormHeader));
        OnPropertyChanged(nameof(SaveLabel));
    }
}
