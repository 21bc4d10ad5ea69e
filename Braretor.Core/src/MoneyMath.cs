using System;
using System.Collections.Generic;
using System.Linq;
using Braretor.Core.Model;

namespace Braretor.Core;

// Денежная арифметика без ошибок округления. Деньги всегда считаются в минорных
// единицах валюты и округляются один раз — в этой точке. Никаких double.
public static class MoneyMath
{
    // Округлить до минорных единиц валюты банковским округлением.
    public static decimal Round(decimal amount, string currencyCode)
        => Math.Round(amount, CurrencyInfo.Get(currencyCode).MinorUnits, MidpointRounding.ToEven);

    // Округлить до заданного числа знаков банковским округлением.
    public static decimal Round(decimal amount, int decimals)
        => Math.Round(amount, decimals, MidpointRounding.ToEven);

    // Разделить сумму пропорционально долям так, чтобы части в сумме дали ровно total:
    // ни потерянного, ни дублированного гроша. Для отрицательного total — зеркально
    // (remainder обязан нести тот же знак, что и целевая сумма).
    public static decimal[] AllocateByWeights(decimal total, IReadOnlyList<decimal> weights, int decimals)
    {
        ArgumentNullException.ThrowIfNull(weights);
        if (weights.Count == 0)
            throw new ArgumentException("Нужна хотя бы одна доля.", nameof(weights));
        ArgumentOutOfRangeException.ThrowIfNegative(decimals);
        // decimal carries at most 28 fractional digits, so a larger scale could not be
        // represented.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(decimals, 28);

        decimal weightSum = 0;
        foreach (var w in weights)
        {
            if (w < 0)
                throw new ArgumentException("Доли не могут быть отрицательными.", nameof(weights));
            weightSum += w;
        }
        if (weightSum == 0)
            throw new ArgumentException("Сумма долей должна быть больше нуля.", nameof(weights));

        // A negative total is split as its absolute value and negated, so the leftover units go to
        // the same parts as for the positive sum.
        if (total < 0)
        {
            var mirrored = AllocateByWeights(-total, weights, decimals);
            for (var i = 0; i < mirrored.Length; i++) mirrored[i] = -mirrored[i];
            return mirrored;
        }

        var scale = PowerOfTen(decimals);
        // A total that is not a whole number of minor units would leave a fraction of a unit that
        // the one-unit-at-a-time handout below cannot place.
        RequireMinorUnitFit(total, scale);
        var parts = new decimal[weights.Count];
        var remainders = new decimal[weights.Count];
        decimal assigned = 0;

        for (var i = 0; i < weights.Count; i++)
        {
            var exact = total * weights[i] / weightSum;
            // Truncates each share down to the minor unit; e.g. 100 by weights 1,1,1 at 2 decimals
            // gives 33.33 three times, leaving 0.01 unassigned.
            var floor = Math.Floor(exact * scale) / scale;
            parts[i] = floor;
            // The discarded fraction decides who receives the leftover units; in the example all
            // three are equal, so index 0 gets 0.01.
            remainders[i] = exact - floor;
            assigned += floor;
        }

        // Недостающие до total минорные единицы раздаются по одной частям
        // с наибольшим остатком; при равных остатках — по порядку.
        var leftoverUnits = (int)((total - assigned) * scale);
        var order = Enumerable.Range(0, weights.Count)
            .OrderByDescending(i => remainders[i])
            .ThenBy(i => i);
        foreach (var i in order.Take(leftoverUnits))
            parts[i] += 1m / scale;

        return parts;
    }

    // Поделить поровну с тем же гарантийным свойством: SplitEvenly(1000, 3) == 333.33,
    // 333.33, 333.34 — сумма ровно 1000.
    public static decimal[] SplitEvenly(decimal total, int parts, int decimals)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(parts);
        ArgumentOutOfRangeException.ThrowIfNegative(decimals);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(decimals, 28);
        var scale = PowerOfTen(decimals);
        RequireMinorUnitFit(total, scale);

        var result = new decimal[parts];
        // The share is cut toward zero, and the leftover minor units (fewer than parts) go one each
        // to the last parts, e.g. 0.02 in 3 parts gives 0.00, 0.01, 0.01.
        var each = Math.Truncate(total / parts * scale) / scale;
        var leftoverUnits = (int)((total - each * parts) * scale);
        decimal assigned = 0;
        for (var i = 0; i < parts - 1; i++)
        {
            result[i] = each + (i >= parts - Math.Abs(leftoverUnits) ? Math.Sign(leftoverUnits) / scale : 0);
            assigned += result[i];
        }
        // The last part takes whatever is left, which keeps the sum exactly equal to total.
        result[parts - 1] = total - assigned;
        return result;
    }

    private static void RequireMinorUnitFit(decimal total, decimal scale)
    {
        var scaled = total * scale;
        if (Math.Truncate(scaled) != scaled)
            throw new ArgumentException(
                $"Сумма {total} не кратна минорной единице (1/{scale}); округлите её перед распределением.",
                nameof(total));
    }

    private static decimal PowerOfTen(int decimals)
    {
        decimal scale = 1;
        // Multiplying in decimal keeps the scale exact; a double power of ten would bring binary
        // error into money.
        for (var i = 0; i < decimals; i++) scale *= 10;
        return scale;
    }
}
