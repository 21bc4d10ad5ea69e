using System;
using System.Collections.Generic;
using System.Linq;

namespace Braretor.Core;

// Внутренняя доходность произвольных потоков денег (XIRR):
// потоки дисконтируются по доле года от первой даты, корень ищется бисекцией.
// null — когда в потоке нет и входящих, и исходящих сумм или корень не найден в интервале.
public static class Xirr
{
    public static double? Calculate(IReadOnlyList<(DateOnly Date, decimal Amount)> cashflows)
    {
        ArgumentNullException.ThrowIfNull(cashflows);
        if (cashflows.Count < 2 || !cashflows.Any(c => c.Amount < 0) || !cashflows.Any(c => c.Amount > 0))
            return null;

        var origin = cashflows.Min(c => c.Date);
        var flows = cashflows
            .Select(c => ((c.Date.DayNumber - origin.DayNumber) / 365.0, (double)c.Amount))
            .ToList();

        double NetPresentValue(double rate) =>
            flows.Sum(f => f.Item2 / Math.Pow(1 + rate, f.Item1));

        // The lower bound stays above -1, where 1 + rate would reach zero and the discount factors
        // blow up.
        double lo = -0.9999, hi = 1e6;
        var f_lo = NetPresentValue(lo);
        var f_hi = NetPresentValue(hi);
        // Bisection needs opposite NPV signs at the ends; the same sign means no root was
        // bracketed in this interval.
        if (double.IsNaN(f_lo) || double.IsNaN(f_hi) || f_lo * f_hi > 0)
            return null;

        for (var iteration = 0; iteration < 200; iteration++)
        {
            var mid = (lo + hi) / 2;
            var f_mid = NetPresentValue(mid);
            if (Math.Abs(f_mid) < 1e-8)
                return mid;
            // Only f_lo is tracked, because the sign test needs just one end of the bracket.
            if (f_lo * f_mid < 0)
                hi = mid;
            else
            {
                lo = mid;
                f_lo = f_mid;
            }
        }

        // After 200 halvings without hitting the tolerance, the interval midpoint is returned as
        // the estimate.
        return (lo + hi) / 2;
    }
}
