/*
 * Drives DbServiceViewModel over a TestBook session, seeding accounts and operations with the
 * AddAccount and Post helpers from EnvelopeServiceTests. One test checks that clearing operations
 * takes two steps and only touches the chosen period. The other checks that the federation check
 * reports balance or imbalance through both its verdict text and its colour.
 */
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.ViewModels;
using static Braretor.Tests.EnvelopeServiceTests;

namespace Braretor.Tests;

/// <summary>«Сервис БД» так, как его строит оболочка.</summary>
public class DbServiceTests
{
    [Fact]
    public void ClearingAPeriodAsksFirstAndDeletesOnlyItsOperations()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var card = AddAccount(s, opening: 1000m);
        Post(s, card, TransactionType.Income, 500m, DateTime.UtcNow);
        // An operation dated a year back is always outside the current month, so it must survive
        // the clear.
        Post(s, card, TransactionType.Income, 300m, DateTime.UtcNow.AddYears(-1));
        var vm = new DbServiceViewModel(s);

        vm.SelectedScope = vm.ScopeOptions.Single(o => o.Value == ClearScope.Range);
        (vm.RangeFrom, vm.RangeTo) = (DateTime.Today, DateTime.Today.AddDays(-1));
        vm.ClearOperationsCommand.Execute(null);
        Assert.Equal(("Дата «С» не может быть позже даты «По».", false), (vm.Status, vm.HasPendingClear));

        vm.SelectedScope = vm.ScopeOptions.Single(o => o.Value == ClearScope.ThisMonth);
        vm.ClearOperationsCommand.Execute(null);
        Assert.True(vm.HasPendingClear);
        // The first command only arms the clear; both operations are still stored until
        // ConfirmClear runs.
        Assert.Equal(2, s.Transactions.Count());
        vm.ConfirmClearCommand.Execute(null);
        Assert.False(vm.HasPendingClear);
        Assert.Equal(300m, Assert.Single(s.Transactions.Query(new TransactionFilter())).Amount);
    }

    [Fact]
    public void EnvelopeCheckReportsWhetherTheMonthBalances()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var card = AddAccount(s, opening: 1000m);
        Post(s, card, TransactionType.Income, 500m, DateTime.UtcNow);
        var vm = new DbServiceViewModel(s);

        vm.CheckFederationCommand.Execute(null);
        Assert.StartsWith("Федерация сходится", vm.FederationVerdict);
        Assert.Equal(DebtFormat.PositiveColor, vm.FederationVerdictColor);

        // An expense whose base amount of 90 differs from its amount of 100 is expected to break
        // the balance and turn the verdict colour negative.
        Post(s, card, TransactionType.Expense, 100m, DateTime.UtcNow, baseAmount: 90m);
        vm.CheckFederationCommand.Execute(null);
        Assert.Equal(DebtFormat.NegativeColor, vm.FederationVerdictColor);
    }
}
