/*
 * Provides an ItemsControl whose items are laid out on a fixed-column tile grid by attached
 * Column, Row, ColumnSpan and RowSpan values, with an edit overlay of dashed cells and a drop
 * preview. TileBoard holds the settings and uses TileGridPanel as its default items panel; the
 * panel finds its board through GetItemsOwner. Board property changes invalidate the panel, and
 * the panel's measure pass writes the stacked state back to the board. Measure decides IsStacked,
 * and arrange reuses that decision.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MivoNia.Core.Layout;

namespace MivoNia.Wpf.Controls;

/// <summary>
/// 12열 타일 배치판입니다. 편집 모드에서는 빈 칸과 이동 미리보기를 표시하고,
/// 좁은 폭에서는 Row, Column 순서대로 한 줄씩 쌓습니다.
/// </summary>
public sealed class TileBoard : ItemsControl
{
  /// <summary>
  /// Register infers the property type from the default value, so 12 makes Columns an int and 48d
  /// makes RowHeight a double. The getters below cast to those same types.
  /// </summary>
  public static readonly DependencyProperty ColumnsProperty = Register("Columns", 12);
  public static readonly DependencyProperty RowHeightProperty = Register("RowHeight", 48d);
  public static readonly DependencyProperty SpacingProperty = Register("Spacing", 8d);
  public static readonly DependencyProperty StackBelowWidthProperty = Register("StackBelowWidth", 760d);
  public static readonly DependencyProperty IsEditingProperty = Register("IsEditing", false);
  public static readonly DependencyProperty ExtraEditRowsProperty = Register("ExtraEditRows", 4);
  public static readonly DependencyProperty CellBrushProperty = Register<Brush>("CellBrush", Brushes.Silver);
  public static readonly DependencyProperty PreviewBrushProperty = Register<Brush>("PreviewBrush", Brushes.SeaGreen);
  public static readonly DependencyProperty InvalidPreviewBrushProperty = Register<Brush>("InvalidPreviewBrush", Brushes.IndianRed);
  /// <summary>
  /// The panel sets this only through UpdateStacked during measure. It has no change callback, so
  /// it never causes another layout pass.
  /// </summary>
  private static readonly DependencyPropertyKey IsStackedPropertyKey =
    DependencyProperty.RegisterReadOnly("IsStacked", typeof(bool), typeof(TileBoard), new PropertyMetadata(false));
  public static readonly DependencyProperty IsStackedProperty = IsStackedPropertyKey.DependencyProperty;
  /// <summary>
  /// This mirrors IsStacked as a writable property so it can take a binding. UpdateStacked uses
  /// SetCurrentValue, which keeps any binding in place.
  /// </summary>
  public static readonly DependencyProperty StackedReportProperty =
    DependencyProperty.Register("StackedReport", typeof(bool), typeof(TileBoard), new FrameworkPropertyMetadata(false));
  /// <summary>
  /// Each attached value affects the parent's measure and arrange. Moving or resizing a tile makes
  /// the hosting panel lay out again, with no need for OnLayoutChanged.
  /// </summary>
  public static readonly DependencyProperty ColumnProperty = RegisterAttached("Column", 0);
  public static readonly DependencyProperty RowProperty = RegisterAttached("Row", 0);
  public static readonly DependencyProperty ColumnSpanProperty = RegisterAttached("ColumnSpan", 1);
  public static readonly DependencyProperty RowSpanProperty = RegisterAttached("RowSpan", 1);

  static TileBoard()
  {
    // Making TileGridPanel the default items host lets the panel reach this board through
    // ItemsControl.GetItemsOwner.
    ItemsPanelProperty.OverrideMetadata(typeof(TileBoard),
      new FrameworkPropertyMetadata(new ItemsPanelTemplate(new FrameworkElementFactory(typeof(TileGridPanel)))));
  }

  public int Columns { get => (int)GetValue(ColumnsProperty); set => SetValue(ColumnsProperty, value); }
  public double RowHeight { get => (double)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
  public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
  public double StackBelowWidth { get => (double)GetValue(StackBelowWidthProperty); set => SetValue(StackBelowWidthProperty, value); }
  public bool IsEditing { get => (bool)GetValue(IsEditingProperty); set => SetValue(IsEditingProperty, value); }
  public int ExtraEditRows { get => (int)GetValue(ExtraEditRowsProperty); set => SetValue(ExtraEditRowsProperty, value); }
  public Brush CellBrush { get => (Brush)GetValue(CellBrushProperty); set => SetValue(CellBrushProperty, value); }
  public Brush PreviewBrush { get => (Brush)GetValue(PreviewBrushProperty); set => SetValue(PreviewBrushProperty, value); }
  public Brush InvalidPreviewBrush { get => (Brush)GetValue(InvalidPreviewBrushProperty); set => SetValue(InvalidPreviewBrushProperty, value); }
  public bool IsStacked => (bool)GetValue(IsStackedProperty);
  public bool StackedReport { get => (bool)GetValue(StackedReportProperty); set => SetValue(StackedReportProperty, value); }

  public static int GetColumn(DependencyObject element) => (int)element.GetValue(ColumnProperty);
  public static void SetColumn(DependencyObject element, int value) => element.SetValue(ColumnProperty, value);
  public static int GetRow(DependencyObject element) => (int)element.GetValue(RowProperty);
  public static void SetRow(DependencyObject element, int value) => element.SetValue(RowProperty, value);
  public static int GetColumnSpan(DependencyObject element) => (int)element.GetValue(ColumnSpanProperty);
  public static void SetColumnSpan(DependencyObject element, int value) => element.SetValue(ColumnSpanProperty, value);
  public static int GetRowSpan(DependencyObject element) => (int)element.GetValue(RowSpanProperty);
  public static void SetRowSpan(DependencyObject element, int value) => element.SetValue(RowSpanProperty, value);
  public static TilePlacement GetPlacement(DependencyObject element) =>
    new(GetColumn(element), GetRow(element), GetColumnSpan(element), GetRowSpan(element));

  internal void UpdateStacked(bool value)
  {
    // This is called from every measure pass, so each value is written only when it differs.
    if (IsStacked != value)
      SetValue(IsStackedPropertyKey, value);
    if (StackedReport != value)
      SetCurrentValue(StackedReportProperty, value);
  }

  private static DependencyProperty Register<T>(string name, T defaultValue) =>
    DependencyProperty.Register(name, typeof(T), typeof(TileBoard),
      new FrameworkPropertyMetadata(defaultValue, OnLayoutChanged));

  private static DependencyProperty RegisterAttached(string name, int defaultValue) =>
    DependencyProperty.RegisterAttached(name, typeof(int), typeof(TileBoard),
      new FrameworkPropertyMetadata(defaultValue,
        FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

  /// <summary>
  /// A change to any board setting invalidates measure and visual on every TileGridPanel found
  /// below the board. The visual part is needed because the edit grid is drawn in the panel's own
  /// OnRender.
  /// </summary>
  private static void OnLayoutChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
  {
    if (sender is not TileBoard board)
      return;

    foreach (var panel in FindPanels(board))
    {
      panel.InvalidateMeasure();
      panel.InvalidateVisual();
    }
  }

  /// <summary>
  /// This is a depth-first walk that stops at the first TileGridPanel on each branch, so it never
  /// searches inside a found panel.
  /// </summary>
  private static IEnumerable<TileGridPanel> FindPanels(DependencyObject root)
  {
    for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); ++index)
    {
      var child = VisualTreeHelper.GetChild(root, index);
      if (child is TileGridPanel panel)
        yield return panel;
      else
        foreach (var nested in FindPanels(child))
          yield return nested;
    }
  }
}

/// <summary>바인딩된 항목의 Column/Row/ColumnSpan/RowSpan 첨부 속성으로 항목을 배치하는 패널입니다.</summary>
public sealed class TileGridPanel : Panel
{
  private PlacementAdorner? adorner;
  private int rows;

  /// <summary>
  /// A transparent background, unlike a null one, makes the empty cells hit-testable.
  /// </summary>
  public TileGridPanel() => Background = Brushes.Transparent;
  internal TileBoard? Board => ItemsControl.GetItemsOwner(this) as TileBoard;
  public int Columns => Math.Max(1, Board?.Columns ?? 12);
  public double ColumnPitch { get; private set; } = 1d;
  public double Spacing => Math.Max(0d, Board?.Spacing ?? 8d);
  /// <summary>
  /// RowPitch is the row height, at least 8, plus the spacing between rows.
  /// </summary>
  public double RowPitch => Math.Max(8d, Board?.RowHeight ?? 48d) + Spacing;
  public bool IsStacked { get; private set; }
  private bool IsEditing => Board?.IsEditing ?? false;

  /// <summary>
  /// Example: width 1000, spacing 8 and 12 columns give ColumnPitch 84 and RowPitch 56. Column 2,
  /// span 3, row 1, span 2 then maps to x 168, y 56, width 244, height 104.
  /// </summary>
  public Rect RectOf(TilePlacement placement) => new(
    placement.Column * ColumnPitch,
    placement.Row * RowPitch,
    Math.Max(0, placement.Width * ColumnPitch - Spacing),
    Math.Max(0, placement.Height * RowPitch - Spacing));

  protected override Size MeasureOverride(Size availableSize)
  {
    // With unbounded width the panel assumes 1200. It reports the full width, not the tiles'
    // extent.
    var width = double.IsInfinity(availableSize.Width) ? 1200d : availableSize.Width;
    // With no owning board the threshold is 0, so the panel never stacks.
    IsStacked = width < (Board?.StackBelowWidth ?? 0);
    Board?.UpdateStacked(IsStacked);
    var (placements, height) = Layout(width);
    foreach (var (element, rect) in placements)
      element.Measure(rect.Size);
    return new Size(width, height);
  }

  protected override Size ArrangeOverride(Size finalSize)
  {
    // Arrange recomputes the pitch from the final width but keeps the IsStacked value chosen
    // during measure.
    foreach (var (element, rect) in Layout(finalSize.Width).Placements)
      element.Arrange(rect);
    return finalSize;
  }

  private (List<(UIElement Element, Rect Rect)> Placements, double Height) Layout(double width)
  {
    var children = InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToArray();
    var output = new List<(UIElement, Rect)>();
    var columns = Columns;
    // ColumnPitch includes one spacing gap, so a tile's width of span × pitch − spacing ends flush
    // with the edge.
    ColumnPitch = Math.Max(1, (width + Spacing) / columns);

    if (IsStacked)
    {
      var y = 0d;
      // In stacked mode tiles run top to bottom in Row, then Column order. Each is full width, and
      // its height comes from RowSpan. Example: spans 1 and 2 at pitch 56 give heights 48 and 104,
      // and a total of 160.
      foreach (var child in children.OrderBy(TileBoard.GetRow).ThenBy(TileBoard.GetColumn))
      {
        var height = Math.Max(1, TileBoard.GetRowSpan(child)) * RowPitch - Spacing;
        output.Add((child, new Rect(0, y, width, height)));
        y += height + Spacing;
      }

      // Setting rows to 0 means OnRender draws no empty cells while stacked.
      rows = 0;
      return (output, Math.Max(0, y - Spacing));
    }

    var bottom = 0;
    foreach (var child in children)
    {
      var placement = Clamp(TileBoard.GetPlacement(child), columns);
      bottom = Math.Max(bottom, placement.Bottom);
      output.Add((child, RectOf(placement)));
    }

    // In edit mode, ExtraEditRows empty rows are added below the lowest tile so there is room to
    // drop tiles there.
    rows = bottom + (IsEditing ? Math.Max(0, Board?.ExtraEditRows ?? 0) : 0);
    return (output, rows > 0 ? rows * RowPitch - Spacing : 0);
  }

  private static TilePlacement Clamp(TilePlacement placement, int columns)
  {
    // The column is kept inside the grid first, and the span is then limited by what remains.
    // Example: column 15, width 4 with 12 columns becomes column 11, width 1. The upper bound is
    // always at least 1, so Math.Clamp never sees min above max.
    var column = Math.Clamp(placement.Column, 0, columns - 1);
    return new TilePlacement(column, Math.Max(0, placement.Row),
      Math.Clamp(placement.Width, 1, columns - column), Math.Max(1, placement.Height));
  }

  protected override void OnRender(DrawingContext drawingContext)
  {
    base.OnRender(drawingContext);
    if (!IsEditing || IsStacked || Board is not { } board)
      return;

    var pen = new Pen(board.CellBrush, 1)
    {
      DashStyle = new DashStyle([3, 3], 0)
    };
    pen.Freeze();

    // One dashed cell is drawn for each of the rows counted by the last Layout. Insetting by half
    // a pixel keeps the 1-pixel pen inside the cell, and cells of 2 pixels or less are skipped.
    for (var row = 0; row < rows; ++row)
      for (var column = 0; column < Columns; ++column)
      {
        var rect = RectOf(new TilePlacement(column, row, 1, 1));
        rect.Inflate(-0.5, -0.5);
        if (rect.Width > 2 && rect.Height > 2)
          drawingContext.DrawRoundedRectangle(null, pen, rect, 4, 4);
      }
  }

  public void ShowPreview(TilePlacement placement, bool valid)
  {
    // The adorner is created on first use. Without an AdornerLayer above the panel, no preview is
    // shown at all.
    if (adorner is null)
    {
      var layer = AdornerLayer.GetAdornerLayer(this);
      if (layer is null)
        return;
      adorner = new PlacementAdorner(this);
      layer.Add(adorner);
    }

    adorner.Update(RectOf(placement), valid);
  }

  public void HidePreview()
  {
    if (adorner is null)
      return;

    // Clearing the field lets the next ShowPreview create and add a new adorner.
    AdornerLayer.GetAdornerLayer(this)?.Remove(adorner);
    adorner = null;
  }

  private sealed class PlacementAdorner : Adorner
  {
    private Rect area;
    private bool valid;

    /// <summary>
    /// The adorner ignores hit testing, so pointer and drag input reaches the panel and tiles
    /// beneath it.
    /// </summary>
    public PlacementAdorner(TileGridPanel panel) : base(panel) => IsHitTestVisible = false;

    public void Update(Rect rect, bool isValid)
    {
      area = rect;
      valid = isValid;
      InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
      var panel = (TileGridPanel)AdornedElement;
      Brush brush = valid ? panel.Board?.PreviewBrush ?? Brushes.SeaGreen : panel.Board?.InvalidPreviewBrush ?? Brushes.IndianRed;
      // A clone is used because the source brush, such as a Brushes member, may be frozen. Its
      // opacity can only change on a copy, which is then frozen again. The outline uses the opaque
      // original.
      var fill = brush.Clone();
      fill.Opacity = 0.16;
      fill.Freeze();
      drawingContext.DrawRoundedRectangle(fill, new Pen(brush, 2), area, 6, 6);
    }
  }
}
