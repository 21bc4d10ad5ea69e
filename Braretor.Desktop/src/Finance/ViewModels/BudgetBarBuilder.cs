/*
 * Builds the segment lists for the two draft-count bars. The income bar starts with one
 * soft-positive "уже есть" segment, the previous month's to-be-budgeted plus this month's posted
 * income, then adds one uncoloured segment per positive planned income, labelled with its day and
 * month. The envelope bar always has two segments, deposits and unassigned money, each floored at
 * zero.
 */
using System;
using System.Collections.Generic;
using Braretor.Data;
using Braretor.Desktop.Controls;
using Braretor.Desktop.ViewModels;

namespace Finance.ViewModels;

/// <summary>Сегменты полосок чернового подсчёта.</summary>
internal static class BudgetBarBuilder
{
	/// <summary>Предстоящее поступление: то, что уже внесено, и плановые зачисления по датам.</summary>
	public static IReadOnlyList<BarSegment> BuildIncomeBars(EnvelopeService service, int year, int month)
	{
		// Month 1 rolls back to month 12 of year - 1; any other month keeps the year, so (y, 5)
		// becomes (y, 4).
		var (previousYear, previousMonth) =
			month == 1 ? (year - 1, 12) : (year, month - 1);

		var available = service.ToBeBudgetedForMonth(previousYear, previousMonth) +
			service.PostedIncomeForMonth(year, month);

		var segments = new List<BarSegment>();
		// A zero or negative available sum adds no segment, so the bar may start with planned
		// income.
		if (available > 0)
		{
			segments.Add(new BarSegment((double)available, Palette.PositiveSoft, "уже есть"));
		}

		foreach (var (date, amount) in service.PlannedIncomeOperations(year, month))
		{
			if (amount > 0m)
			{
				segments.Add(new BarSegment((double)amount, null, date.ToString("dd.MM", System.Globalization.CultureInfo.CurrentCulture)));
			}
		}

		return segments;
	}

	/// <summary>ZBB на конец месяца: в конвертах и свободные.</summary>
	public static IReadOnlyList<BarSegment> BuildEnvelopeBars(MonthlyZbbOverview overview) =>
	[
		new BarSegment((double)Math.Max(0m, overview.Deposits), Palette.AccentSoft, "в конвертах"),
		new BarSegment((double)Math.Max(0m, overview.ToBeBudgeted), null, "свободно"),
	];
}
