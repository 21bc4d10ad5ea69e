/*
 * Drives EnvelopesViewModel and GoalsViewModel over a TestBook session, seeding accounts and
 * operations with the EnvelopeServiceTests helpers. The last test checks EnvelopeRules.Validate on
 * envelopes built by hand. Create and Move copy what the dialogs do: fill the form fields, then
 * save or confirm. Row finds an envelope by its name across all stacks. Dates fall in the current
 * month so monthly totals and autopilot drafts include the seeded operations.
 */
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.ViewModels;
using static Braretor.Tests.EnvelopeServiceTests;

namespace Braretor.Tests;

public class EnvelopeScreenTests
{
    /// <summary>
    /// Read once, so every date built in a run falls in the same month.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;
    private static DateTime ThisMonth(int day) => At(Today.Year, Today.Month, day);

    /// <summary>
    /// Single fails if the name is missing from every stack or appears more than once.
    /// </summary>
    private static EnvelopeRowViewModel Row(EnvelopesViewModel vm, string name) =>
        vm.StackGroups.SelectMany(g => g.Rows).Single(r => r.CategoryName == name);

    /// <summary>
    /// kind indexes KindOptions. The error messages below show that index 1 is the goal kind.
    /// </summary>
    private static void Create(EnvelopesViewModel vm, string name, int kind = 0, string target = "", DateTime? deadline = null)
    {
        vm.NewEnvelopeCommand.Execute(null);
        (vm.EditName, vm.EditKind, vm.EditTargetText, vm.EditTargetDate) = (name, vm.KindOptions[kind], target, deadline);
        vm.SaveEnvelopeCommand.Execute(null);
    }

    /// <summary>
    /// credit true moves money into the envelope from the other target, and false moves it out. The
    /// target defaults to "К распределению". The result of ConfirmMove tells whether the move was
    /// accepted.
    /// </summary>
    private static bool Move(EnvelopesViewModel vm, string name, bool credit, string amount, string? other = null)
    {
        vm.BeginMove(Row(vm, name), credit);
        vm.MoveAmountText = amount;
        vm.SelectedMoveTarget = vm.MoveTargets.First(t => t.Label == (other ?? "К распределению"));
        return vm.ConfirmMove();
    }

    [Fact]
    public void EnvelopesScreenPutsMoneyInMovesItBetweenEnvelopesAndStacksAndAppliesTheAutopilot()
    {
        using var book = new TestBook();
        using var session = book.CreateSession();
        var card = AddAccount(session);
        Post(session, card, TransactionType.Income, 10000m, ThisMonth(1));
        var vm = new EnvelopesViewModel(session);
        Assert.False(vm.IsEnabled);

        Create(vm, "Еда");
        // A goal envelope without a deadline is refused. Setting the date and saving the same form
        // again succeeds.
        Create(vm, "Отпуск", kind: 1, target: "1200");
        Assert.Equal("Целевой конверт требует срока.", vm.EditError);
        vm.EditTargetDate = Today.AddMonths(6);
        vm.SaveEnvelopeCommand.Execute(null);
        Create(vm, "Транзит", kind: 2);
        Assert.True(vm.IsEnabled);

        // «+» из «к распределению», «−» в другой конверт; неверная сумма оставляет окно открытым.
        Assert.False(Move(vm, "Еда", true, "abc"));
        Assert.Equal("Введите сумму больше нуля.", vm.MoveError);
        // Moving +3000 out of 10000 leaves 7000 to budget. The −1000 to Транзит leaves Еда's
        // entries summing to 3000 − 1000 = 2000.
        Assert.True(Move(vm, "Еда", true, "3000"));
        Assert.True(Move(vm, "Еда", false, "1000", other: "Транзит"));
        var food = Row(vm, "Еда");
        Assert.Equal((7000m, 2000m), (vm.ToBeBudgeted, session.Envelopes.GetEntries(food.Id).Sum(e => e.Amount)));
        // The bar values match the 3000 moved into envelopes and the 7000 still to budget.
        Assert.Equal([3000d, 7000d], vm.EnvelopeBars.Select(b => b.Value));
        Assert.Equal(10000d, vm.IncomeBars.Single().Value);

        // Расход с конверта виден в подробностях и ведёт в журнал месяца; журнал конверта — в отчёт.
        var spent = Post(session, card, TransactionType.Expense, 500m, ThisMonth(1), envelope: food.Id);
        vm.Reload();
        Assert.Equal(1500m.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " RUB", Row(vm, "Еда").BalanceText);
        (int, int, Guid)? opened = null;
        (Guid, int, int)? ledger = null;
        // The two events pass their arguments in different orders: (year, month, operation) for
        // the month journal and (envelope, year, month) for the ledger.
        vm.OpenMonthOperationsRequested += (y, m, id) => opened = (y, m, id);
        vm.OpenEnvelopeLedgerRequested += (id, y, m) => ledger = (id, y, m);
        vm.OpenDetail(Row(vm, "Еда"));
        vm.OpenExpenseInOperationsCommand.Execute(Assert.Single(vm.Detail!.Expenses));
        vm.OpenLedgerCommand.Execute(null);
        Assert.Equal((Today.Year, Today.Month, spent.Id), opened);
        Assert.Equal((food.Id, Today.Year, Today.Month), ledger);

        // Перетаскивание в новую стопку.
        vm.NewStackName = "Копим";
        vm.AddStackCommand.Execute(null);
        var stack = vm.StackGroups.Single(g => g.Name == "Копим");
        // Drops the envelope at index 0 of the new stack.
        vm.MoveEnvelope(Row(vm, "Отпуск").Id, stack.Id, 0);
        Assert.Equal(["Отпуск"], vm.StackGroups.Single(g => g.Name == "Копим").Rows.Select(r => r.CategoryName));

        // Автопилот: цель просит взнос, применённый черновик становится планом месяца; взнос,
        // уже внесённый в этом месяце, не меняет черновик, и повторное применение ничего не меняет.
        vm.OpenDetail(Row(vm, "Отпуск"));
        vm.AcceptContributionCommand.Execute(null);
        // График цели берёт взнос, как карточка, и его проекция к сроку приходит к цели.
        var service = new EnvelopeService(session);
        var progress = service.GetGoalProgress(Row(vm, "Отпуск").Id, DateOnly.FromDateTime(Today))!;
        var goalCard = service.GetMonthlyOverview(Today.Year, Today.Month).Statuses.Single(s => s.Envelope.Name == "Отпуск");
        // The monthly contribution on the chart matches the card's recommendation, and the
        // projection's last planned point reaches the 1200 target.
        Assert.Equal((goalCard.RecommendedMonthly, 1200m), (progress.MonthlyContribution, progress.Points[^1].Planned));
        vm.DraftAutopilotCommand.Execute(null);
        var goalLine = vm.AutopilotRows.Single(r => r.Name == "Отпуск");
        // 1200 over the six months up to the deadline gives a contribution of 200.
        Assert.Equal(("взнос на цель", 200m), (goalLine.SourceText, goalLine.Forecast));
        vm.ApplyAutopilotCommand.Execute(null);
        var goal = Row(vm, "Отпуск");
        // Applying the draft stores 200 as the month's plan and brings ToBeBudgeted from 7000 to
        // 6800.
        Assert.Equal(goalLine.Forecast, session.Envelopes.GetMonthPlans(Today.Year, Today.Month)[goal.Id]);
        Assert.Equal(7000m - goalLine.Forecast, vm.ToBeBudgeted);
        // A second draft and apply adds no more money: the goal's entries still sum to 200, and
        // 6800 remains.
        vm.DraftAutopilotCommand.Execute(null);
        vm.ApplyAutopilotCommand.Execute(null);
        Assert.Equal((goalLine.Forecast, 7000m - goalLine.Forecast),
            (session.Envelopes.GetEntries(goal.Id).Sum(e => e.Amount), vm.ToBeBudgeted));
    }

    [Fact]
    public void GoalsScreenAddsGoalsWithAccountOrManualAmountShowsStatusAndArchives()
    {
        using var book = new TestBook();
        using var session = book.CreateSession();
        // An off-budget account holding 3000 supplies the saved amount for a goal linked to it.
        AddAccount(session, "Копилка", opening: 3000m, onBudget: false);
        var vm = new GoalsViewModel(session);

        vm.NewGoalCommand.Execute(null);
        (vm.EditName, vm.EditTargetText, vm.EditAccount) = ("Машина", "10000", vm.AccountOptions.Single(o => o.Id != null));
        vm.SaveGoalCommand.Execute(null);
        vm.NewGoalCommand.Execute(null);
        (vm.EditName, vm.EditTargetText, vm.EditSavedText) = ("Ноутбук", "1000", "1000");
        vm.SaveGoalCommand.Execute(null);
        vm.NewGoalCommand.Execute(null);
        (vm.EditName, vm.EditTargetText) = ("Пусто", "0");
        vm.SaveGoalCommand.Execute(null);
        Assert.Equal("Целевая сумма должна быть больше нуля.", vm.Error);
        vm.CancelEditCommand.Execute(null);

        Assert.Equal([("Машина", 0.3, false), ("Ноутбук", 1.0, true)], vm.Goals.Select(g => (g.Name, g.Fraction, g.IsCompleted)));
        Assert.StartsWith("счёт Копилка", vm.Goals[0].DetailsText);

        // Archiving keeps the goal in the list, flags it as archived, and changes its action label
        // to "Вернуть".
        vm.ToggleArchiveCommand.Execute(vm.Goals[1]);
        Assert.Equal([false, true], vm.Goals.Select(g => g.IsArchived));
        Assert.Equal("Вернуть", vm.Goals[1].ArchiveActionLabel);

        // Целевой конверт даёт точки графика: текущий месяц и проекция к сроку.
        session.Envelopes.Add(new Envelope { Name = "Отпуск", Kind = EnvelopeKind.Goal, TargetAmount = 1200m,
            TargetDate = DateOnly.FromDateTime(Today).AddMonths(4), StartDate = DateOnly.FromDateTime(Today) });
        vm.Reload();
        var chart = Assert.Single(vm.Charts);
        // The current month plans 0 with 0 saved. The last point plans 1200 and has no actual
        // value yet.
        Assert.Equal(new (decimal?, decimal?)[] { (0m, 0m), (1200m, null) }, chart.Points.Select(p => (p.Planned, p.Actual)));
    }

    [Theory]
    [InlineData(null, EnvelopeKind.Ordinary, null, null, false, false, "Конверт без статьи должен иметь имя.")]
    [InlineData("x", EnvelopeKind.Goal, 0, "2024-12-01", false, false, "Целевая сумма конверта должна быть больше нуля.")]
    [InlineData("x", EnvelopeKind.Goal, null, "2024-12-01", false, false, "Целевой конверт требует целевой суммы.")]
    [InlineData("x", EnvelopeKind.Ordinary, 100, null, false, false, "Целевая сумма есть только у целевого конверта.")]
    [InlineData("x", EnvelopeKind.Goal, 100, null, false, false, "Целевой конверт требует срока.")]
    [InlineData("x", EnvelopeKind.Goal, 100, "2024-06-01", false, false, "Срок целевого конверта должен быть позже его начала.")]
    [InlineData("x", EnvelopeKind.Goal, 100, "2024-12-01", true, false, "Целевой конверт не обновляется по периоду — он копит.")]
    [InlineData("x", EnvelopeKind.Transit, null, null, false, true, "Резерв наполняется вручную — автопополнение ему недоступно.")]
    [InlineData("x", EnvelopeKind.Goal, 100, "2024-12-01", false, true, "Целевой конверт не может пополняться автоматически.")]
    [InlineData("x", EnvelopeKind.Ordinary, null, "2024-12-01", false, false, "Срок без целевой суммы не имеет смысла.")]
    public void EnvelopeRulesRefuseBrokenEnvelopes(string? name, EnvelopeKind kind, int? target, string? deadline, bool reset, bool auto, string message)
    {
        // The start is fixed at 1 June 2024, so a 2024-06-01 deadline is not later than the start,
        // while 2024-12-01 is.
        var envelope = new Envelope
        {
            Name = name, Kind = kind, TargetAmount = target, StartDate = new(2024, 6, 1),
            TargetDate = deadline is null ? null : DateOnly.Parse(deadline, System.Globalization.CultureInfo.InvariantCulture),
            ResetPeriod = reset ? EnvelopeResetPeriod.Month : EnvelopeResetPeriod.None, AutoRefill = auto,
        };
        // StartsWith is used because ArgumentException.Message can append the parameter name after
        // the text.
        Assert.StartsWith(message, Assert.Throws<ArgumentException>(() => EnvelopeRules.Validate(envelope)).Message);
    }
}
