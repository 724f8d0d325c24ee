using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>
/// Lays out toolbar children sequentially and paginates them by available width.
/// </summary>
public class ToolbarPagerPanel : Panel
{
    /// <summary>
    /// Off-page children are parked this far left instead of being removed, so they stay in the
    /// tree with their measured size.
    /// </summary>
    private const double OffscreenX = -100000d;

    private readonly List<List<Control>> _pages = new List<List<Control>>();
    private Control _pager;
    private bool _showPager;

    /// <summary>
    /// Marks a child as the page navigation control.
    /// </summary>
    public static readonly AttachedProperty<bool> IsPagerProperty =
        AvaloniaProperty.RegisterAttached<ToolbarPagerPanel, Control, bool>("IsPager");

    /// <summary>
    /// Gets whether the given control is the pager.
    /// </summary>
    public static bool GetIsPager(Control control) => control.GetValue(IsPagerProperty);

    /// <summary>
    /// Sets whether the given control is the pager.
    /// </summary>
    public static void SetIsPager(Control control, bool value) => control.SetValue(IsPagerProperty, value);

    /// <summary>
    /// The number of pages.
    /// </summary>
    public static readonly DirectProperty<ToolbarPagerPanel, int> PageCountProperty =
        AvaloniaProperty.RegisterDirect<ToolbarPagerPanel, int>(nameof(PageCount), o => o.PageCount);

    /// <summary>
    /// Whether there are multiple pages and the pager should be visible.
    /// </summary>
    public static readonly DirectProperty<ToolbarPagerPanel, bool> HasMultiplePagesProperty =
        AvaloniaProperty.RegisterDirect<ToolbarPagerPanel, bool>(nameof(HasMultiplePages), o => o.HasMultiplePages);

    /// <summary>
    /// The current page (0-based).
    /// </summary>
    public static readonly DirectProperty<ToolbarPagerPanel, int> PageIndexProperty =
        AvaloniaProperty.RegisterDirect<ToolbarPagerPanel, int>(nameof(PageIndex), o => o.PageIndex);

    /// <summary>
    /// Whether the previous page is available.
    /// </summary>
    public static readonly DirectProperty<ToolbarPagerPanel, bool> CanGoPreviousProperty =
        AvaloniaProperty.RegisterDirect<ToolbarPagerPanel, bool>(nameof(CanGoPrevious), o => o.CanGoPrevious);

    /// <summary>
    /// Whether the next page is available.
    /// </summary>
    public static readonly DirectProperty<ToolbarPagerPanel, bool> CanGoNextProperty =
        AvaloniaProperty.RegisterDirect<ToolbarPagerPanel, bool>(nameof(CanGoNext), o => o.CanGoNext);

    /// <summary>
    /// The number of pages.
    /// </summary>
    public int PageCount
    {
        get => _pageCount;
        private set => SetAndRaise(PageCountProperty, ref _pageCount, value);
    }
    private int _pageCount = 1;

    /// <summary>
    /// Whether there are multiple pages and the pager should be visible.
    /// </summary>
    public bool HasMultiplePages
    {
        get => _hasMultiplePages;
        private set => SetAndRaise(HasMultiplePagesProperty, ref _hasMultiplePages, value);
    }
    private bool _hasMultiplePages;

    /// <summary>
    /// The current page (0-based).
    /// </summary>
    public int PageIndex
    {
        get => _pageIndex;
        private set => SetAndRaise(PageIndexProperty, ref _pageIndex, value);
    }
    private int _pageIndex;

    /// <summary>
    /// Whether the previous page is available.
    /// </summary>
    public bool CanGoPrevious
    {
        get => _canGoPrevious;
        private set => SetAndRaise(CanGoPreviousProperty, ref _canGoPrevious, value);
    }
    private bool _canGoPrevious;

    /// <summary>
    /// Whether the next page is available.
    /// </summary>
    public bool CanGoNext
    {
        get => _canGoNext;
        private set => SetAndRaise(CanGoNextProperty, ref _canGoNext, value);
    }
    private bool _canGoNext;

    /// <summary>
    /// Go to the previous page.
    /// </summary>
    public void GoPrevious() => GoToPage(PageIndex - 1);

    /// <summary>
    /// Go to the next page.
    /// </summary>
    public void GoNext() => GoToPage(PageIndex + 1);

    private void GoToPage(int index)
    {
        var newIndex = System.Math.Clamp(index, 0, System.Math.Max(0, PageCount - 1));
        if (newIndex == PageIndex)
            return;

        PageIndex = newIndex;
        UpdateNavigationFlags();
        // The desired width depends on the page shown, so the panel is measured again.
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Only the first child flagged IsPager is used as the pager. Any other flagged child is
        // paged as ordinary content.
        _pager = Children.FirstOrDefault(GetIsPager);

        // Invisible children are left out of paging. They still fall through to the offscreen pass
        // in ArrangeOverride.
        var content = Children
            .Where(c => c != _pager && c.IsVisible)
            .ToList();

        var pagerWidth = 0.0;
        var height = 0.0;
        if (_pager != null)
        {
            // The pager is measured unconstrained so its width can be reserved on every page.
            _pager.Measure(Size.Infinity);
            pagerWidth = _pager.DesiredSize.Width;
            height = _pager.DesiredSize.Height;
        }

        var totalContentWidth = 0.0;
        foreach (var child in content)
        {
            child.Measure(Size.Infinity);
            totalContentWidth += child.DesiredSize.Width;
            height = System.Math.Max(height, child.DesiredSize.Height);
        }

        // Build pages by greedy width packing.
        _pages.Clear();
        // One page when the width is unbounded, the content fits, or there is no content. The fit
        // test uses the full width, not the width minus the pager.
        if (double.IsInfinity(availableSize.Width) || double.IsNaN(availableSize.Width) || totalContentWidth <= availableSize.Width || content.Count == 0)
        {
            _showPager = false;
            _pages.Add(content);
        }
        else
        {
            _showPager = true;
            // This stays positive even when the pager is wider than the space. A child wider than
            // a page still gets a page of its own, because a page only breaks once it holds a
            // child. Example: width 300 and pager 40 give 260, so children of 100, 100 and 100
            // pack as [100,100] and [100].
            var pageWidth = System.Math.Max(1.0, availableSize.Width - pagerWidth);
            var current = new List<Control>();
            var currentWidth = 0.0;
            foreach (var child in content)
            {
                var childWidth = child.DesiredSize.Width;
                if (current.Count > 0 && (currentWidth + childWidth) > pageWidth)
                {
                    _pages.Add(current);
                    current = new List<Control>();
                    currentWidth = 0.0;
                }
                current.Add(child);
                currentWidth += childWidth;
            }
            _pages.Add(current);
        }

        PageCount = _pages.Count;
        // Packing can still yield one page, for example a single child wider than the space. The
        // pager stays hidden then.
        HasMultiplePages = _showPager && PageCount > 1;
        // Re-clamp because a resize can shrink the page count. `_pages` always holds at least one
        // list, so the upper bound is never negative.
        PageIndex = System.Math.Clamp(PageIndex, 0, PageCount - 1);
        UpdateNavigationFlags();

        // The desired width covers only the shown page, plus the pager when it is visible.
        var pageWidthsSum = _pages[PageIndex].Sum(c => c.DesiredSize.Width) + (HasMultiplePages ? pagerWidth : 0);
        return new Size(pageWidthsSum, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Guards against an arrange call that comes before any measure.
        var current = _pages.Count > 0 ? _pages[System.Math.Clamp(PageIndex, 0, _pages.Count - 1)] : new List<Control>();
        var x = 0.0;
        foreach (var child in current)
        {
            var w = child.DesiredSize.Width;
            SetOnPage(child, true);
            child.Arrange(new Rect(x, 0, w, finalSize.Height));
            x += w;
        }

        // Hide children that aren't on the current page.
        foreach (var child in Children)
        {
            if (child == _pager || current.Contains(child))
                continue;

            SetOnPage(child, false);
            child.Arrange(new Rect(OffscreenX, 0, child.DesiredSize.Width, finalSize.Height));
        }

        if (_pager != null)
        {
            // The pager sits right after the last child of the current page.
            SetOnPage(_pager, HasMultiplePages);
            _pager.Arrange(HasMultiplePages
                ? new Rect(x, 0, _pager.DesiredSize.Width, finalSize.Height)
                : new Rect(OffscreenX, 0, _pager.DesiredSize.Width, finalSize.Height));
        }

        return finalSize;
    }

    private static void SetOnPage(Control child, bool onPage)
    {
        // On each arrange this replaces any IsEnabled value set elsewhere, so off-page children
        // cannot take input.
        child.IsEnabled = onPage;
    }

    private void UpdateNavigationFlags()
    {
        CanGoPrevious = PageIndex > 0;
        CanGoNext = PageIndex < PageCount - 1;
    }
}
