using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;

/// <summary>
/// View model for the bridge-shell container that swaps between tab and
/// column bridge layouts. Owns the active <see cref="BridgeLayout"/> selection
/// and the currently-selected bridge.
/// </summary>
public sealed partial class BridgeTabsViewModel : ObservableObject
{
    [ObservableProperty]
    private WeighmentViewModel? _selectedBridge;

    [ObservableProperty]
    private BridgeLayout _layout;

    /// <summary>The maximum number of lanes shown side by side before scrolling.</summary>
    public const int MaxVisibleLanes = 3;

    /// <summary>The narrowest a lane can get before the layout scrolls instead of squeezing.</summary>
    public const double MinLaneWidth = 330;

    /// <summary>
    /// Only this change re-raises LaneWidth. Bridges has no setter.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LaneWidth))]
    private double _viewportWidth;

    public IReadOnlyList<WeighmentViewModel> Bridges { get; }

    public bool HasBridges => Bridges.Count > 0;

    /// <summary>
    /// The width each column lane should be. Up to <see cref="MaxVisibleLanes"/>
    /// lanes split the viewport evenly; once a side-by-side lane would be
    /// narrower than <see cref="MinLaneWidth"/> the set stops stretching and
    /// scrolls horizontally instead. <see cref="MinLaneWidth"/> until the viewport
    /// is measured, so the first render never divides by an unmeasured width.
    /// </summary>
    public double LaneWidth => LaneWidthFor(Bridges.Count, ViewportWidth);

    /// <summary>Pure lane-width rule used by <see cref="LaneWidth"/>.</summary>
    public static double LaneWidthFor(int laneCount, double viewportWidth)
    {
        if (laneCount <= 0 || viewportWidth <= 0)
        {
            return MinLaneWidth;
        }

        // Snap down to a whole pixel so rounding error can never push the lane set
        // past the viewport and trigger a horizontal scrollbar.
        double stretched = viewportWidth / System.Math.Min(laneCount, MaxVisibleLanes);
        // With 3 lanes and a 1000 px viewport, each lane gets floor(333.3) = 333. A 900 px
        // viewport gives 300, which is raised to 330, so the three lanes need 990 px and scroll
        // sideways. Five lanes still divide by 3.
        return System.Math.Max(MinLaneWidth, System.Math.Floor(stretched));
    }

    public BridgeTabsViewModel(IReadOnlyList<WeighmentViewModel> bridges, BridgeLayout layout = BridgeLayout.Tabs)
    {
        Bridges = bridges;
        // An empty list leaves the selection null.
        _selectedBridge = bridges.Count > 0 ? bridges[0] : null;
        _layout = layout;
        // Assigning _layout directly does not raise OnLayoutChanged, so the children are synced by
        // hand here. Without this, they keep their own IsColumnsLayout value.
        ApplyLayoutToBridges(layout);
    }

    private void ApplyLayoutToBridges(BridgeLayout layout)
    {
        bool columns = layout == BridgeLayout.Columns;
        foreach (WeighmentViewModel bridge in Bridges)
        {
            bridge.IsColumnsLayout = columns;
        }
    }

    [RelayCommand]
    private void ToggleLayout()
    {
        Layout = _layout == BridgeLayout.Tabs ? BridgeLayout.Columns : BridgeLayout.Tabs;
    }

    [RelayCommand]
    private void SwitchToTabs()
    {
        // Setting the current value again does not call OnLayoutChanged, and the children are
        // already in step.
        Layout = BridgeLayout.Tabs;
    }

    [RelayCommand]
    private void SwitchToColumns()
    {
        Layout = BridgeLayout.Columns;
    }

    // Keep each child's IsColumnsLayout flag in step with the bridge-shell
    // layout — covers both the ToggleLayout command and any direct set of the
    // Layout property from outside.
    partial void OnLayoutChanged(BridgeLayout value)
    {
        ApplyLayoutToBridges(value);
    }
}
