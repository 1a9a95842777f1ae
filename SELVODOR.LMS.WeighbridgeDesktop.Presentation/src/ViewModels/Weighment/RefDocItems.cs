/*
 * Observable row models for bound views, plus a routine that writes quantity and bag shares into
 * those rows in place. Quantities fill the rows in list order, with any leftover placed on the
 * last row. Bags are split in proportion to each row's share, and the last row takes the rounding
 * remainder.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;

public sealed partial class OtpEntry : ObservableObject
{
    [ObservableProperty]
    private string _value = string.Empty;
}

public sealed partial class RefDocItemViewModel : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _refDocNo = string.Empty;
    [ObservableProperty] private string _storageCode = string.Empty;
    [ObservableProperty] private decimal _remainingQty;
    [ObservableProperty] private decimal _takeQty;
    [ObservableProperty] private int _totalBags;
}

public static class RefDocShareCalculator
{
    public static void Apply(System.Collections.Generic.IList<RefDocItemViewModel> items, decimal netto, int totalBags)
    {
        if (items == null || items.Count == 0) return;
        // When netto is zero or negative, each row takes its own remaining quantity (never below
        // zero) and no bags.
        if (netto <= 0)
        {
            foreach (var it in items)
            {
                it.TakeQty = it.RemainingQty > 0 ? it.RemainingQty : 0;
                it.TotalBags = 0;
            }
            return;
        }

        var shares = new decimal[items.Count];
        decimal needed = netto;
        // Greedy fill in list order: netto 10 over remaining quantities 6 and 6 gives shares 6 and
        // 4.
        for (int i = 0; i < items.Count && needed > 0; i++)
        {
            decimal available = items[i].RemainingQty > 0 ? items[i].RemainingQty : 0;
            decimal taken = System.Math.Min(available, needed);
            shares[i] = taken;
            needed -= taken;
        }

        if (needed > 0)
        {
            // Weight beyond the total remaining goes to the last row, so the shares always add up
            // to netto.
            shares[shares.Length - 1] += needed;
        }

        int bagsLeft = totalBags;
        for (int i = 0; i < items.Count; i++)
        {
            // Example: 5 bags over shares 6 and 4 of netto 10 gives floor(3.0) = 3 to the first
            // row and the remaining 2 to the last.
            int itemBags = i == items.Count - 1 ? bagsLeft : (int)System.Math.Floor(totalBags * (shares[i] / netto));
            if (itemBags < 0) itemBags = 0;
            bagsLeft -= itemBags;

            items[i].TakeQty = shares[i];
            items[i].TotalBags = itemBags;
        }
    }
}
