/*
 * Draws a tutorial-tour overlay: a dimming path over the whole overlay with a rounded cut-out
 * around a target element, an accent frame over that cut-out, and a step card with skip, back and
 * next buttons. Show, Wait and Point set the target and the mode flags, then call Follow. Follow
 * also runs on every LayoutUpdated while the overlay is loaded, so the cut-out and card track the
 * target as layout changes. Follow caches the last hole, overlay size and card size, and the card
 * position comes from the static PlaceCard. While loaded, the overlay listens to the window's
 * PreviewKeyDown, turning some keys into events and marking nearly every key as handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using WpfBrush = System.Windows.Media.Brush;
using WpfPoint = System.Windows.Point;

namespace MivoNia.Wpf.Controls;

/// <summary>Оверлей обучающего тура: затемнение с вырезом вокруг элемента и карточка шага.</summary>
public sealed class TourOverlay : Grid {
    /// <summary>
    /// Pad inflates the target bounds in Bounds. Gap separates the card from the cut-out. Edge is
    /// the minimum card margin from the overlay edges.
    /// </summary>
    private const double Pad = 6;
    public const double Gap = 14;
    public const double Edge = 12;

    private FrameworkElement? target;
    /// <summary>
    /// showing means the card is displayed and positioned. acting means a highlight is shown
    /// without a card. placed records that the card has been positioned since the last Show.
    /// </summary>
    private bool showing, acting, placed;
    /// <summary>
    /// These hold the last rounded overlay and card sizes, which Follow compares to detect change.
    /// </summary>
    private Size area, cardSize;
    private Window? window;

    private readonly System.Windows.Shapes.Path dim = new() { IsHitTestVisible = false };
    private readonly Border frame = new();
    private readonly Border card = new();
    private readonly TextBlock counter = new(), title = new(), text = new();
    private readonly Button back = new(), next = new();
    /// <summary>
    /// Rect.Empty means no cut-out, so the whole overlay is dimmed.
    /// </summary>
    private Rect hole = Rect.Empty;

    public TourOverlay() {
        Background = Brushes.Transparent;
        dim.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Brush.Overlay");
        frame.SetResourceReference(Border.BorderBrushProperty, "Brush.Accent");
        frame.BorderThickness = new Thickness(2);
        frame.CornerRadius = new CornerRadius(8);
        frame.HorizontalAlignment = HorizontalAlignment.Left;
        frame.VerticalAlignment = VerticalAlignment.Top;
        frame.IsHitTestVisible = false;
        frame.Visibility = Visibility.Collapsed;
        Children.Add(dim);
        Children.Add(frame);
        Children.Add(BuildCard());
        // Subscriptions are added on Loaded and removed on Unloaded, so reloading the overlay does
        // not subscribe twice.
        Loaded += (_, _) => {
            LayoutUpdated += OnLayoutUpdated;
            // If GetWindow returns null, no keys are intercepted.
            window = Window.GetWindow(this);
            if (window is not null) {
                window.PreviewKeyDown += OnWindowKey;
            }
        };
        Unloaded += (_, _) => {
            LayoutUpdated -= OnLayoutUpdated;
            if (window is not null) {
                window.PreviewKeyDown -= OnWindowKey;
            }
            window = null;
        };
    }

    /// <summary>Кнопка «Далее» или «Готово», а также Enter, Page Down и стрелка вправо.</summary>
    public event EventHandler? NextRequested;

    /// <summary>Кнопка «Назад».</summary>
    public event EventHandler? BackRequested;

    /// <summary>Кнопка «Пропустить» или Escape.</summary>
    public event EventHandler? SkipRequested;

    /// <summary>
    /// Пока возвращает true, оверлей не перехватывает клавиши окна.
    /// </summary>
    public Func<bool>? Paused { get; set; }

    /// <summary>
    /// Показывает карточку шага рядом с элементом.
    /// </summary>
    public void Show(
        FrameworkElement element,
        string count,
        string caption,
        string body,
        bool canGoBack,
        bool isLast) {
        target = element;
        counter.Text = count;
        title.Text = caption;
        text.Text = body;
        back.Visibility = canGoBack ? Visibility.Visible : Visibility.Collapsed;
        next.Content = isLast ? "Готово" : "Далее";
        showing = true;
        acting = false;
        // Clearing placed forces Follow to position the card even when the hole and sizes match
        // the cache.
        placed = false;
        frame.Background = null;
        card.Visibility = Visibility.Visible;
        Follow();
        next.Focus();
    }

    /// <summary>Прячет карточку и затемняет всё окно без подсветки.</summary>
    public void Wait() {
        // With both flags false, Follow skips Bounds, and the whole overlay is dimmed with no
        // frame.
        showing = acting = false;
        target = null;
        frame.Background = null;
        card.Visibility = Visibility.Hidden;
        Follow();
    }

    /// <summary>
    /// Подсвечивает элемент без карточки; без элемента остаётся только затемнение.
    /// </summary>
    public void Point(FrameworkElement? element) {
        showing = false;
        // acting is true only with an element, so a null element leaves plain dimming.
        acting = element is not null;
        target = element;
        frame.Background = null;
        card.Visibility = Visibility.Hidden;
        Follow();
    }

    /// <summary>Короткая вспышка подсветки при нажатии.</summary>
    public void Press() {
        // Only a SolidColorBrush resource is used; any other brush type makes this a no-op. A new
        // brush with the accent colour is animated rather than the resource itself. It goes 0 →
        // 0.45 over 150 ms and back to 0, and it stays as the frame background until Show, Wait or
        // Point clears it.
        if (TryFindResource("Brush.Accent") is not SolidColorBrush accent) return;
        SolidColorBrush fade = new(accent.Color) { Opacity = 0 };
        frame.Background = fade;
        fade.BeginAnimation(
            Brush.OpacityProperty,
            new DoubleAnimation(0, 0.45, TimeSpan.FromMilliseconds(150)) { AutoReverse = true });
    }

    /// <summary>
    /// Место карточки: справа, снизу, слева или сверху от подсветки, а если
    /// нигде не помещается — внутри области у правого нижнего угла подсветки.
    /// </summary>
    public static WpfPoint PlaceCard(Rect hole, Size card, Size area) {
        // The upper bound is wrapped in Max, so a card wider or taller than the area pins to Edge
        // instead of inverting the clamp range.
        double X(double x) => Math.Clamp(x, Edge, Math.Max(Edge, area.Width - card.Width - Edge));
        double Y(double y) => Math.Clamp(y, Edge, Math.Max(Edge, area.Height - card.Height - Edge));
        // With no hole the card is centred: for a 1000×700 area and a 360×200 card it lands at
        // (320, 250).
        if (hole.IsEmpty) {
            return new WpfPoint(X((area.Width - card.Width) / 2), Y((area.Height - card.Height) / 2));
        }
        // The sides are tried in the order right, bottom, left, top. For hole (100,100,200,50),
        // card 360×200 and area 1000×700: 300 + 14 + 360 + 12 = 686 ≤ 1000, so the result is (314,
        // 100).
        if (hole.Right + Gap + card.Width + Edge <= area.Width) {
            return new WpfPoint(hole.Right + Gap, Y(hole.Top));
        }

        if (hole.Bottom + Gap + card.Height + Edge <= area.Height) {
            return new WpfPoint(X(hole.Left), hole.Bottom + Gap);
        }

        if (hole.Left - Gap - card.Width >= Edge) {
            return new WpfPoint(hole.Left - Gap - card.Width, Y(hole.Top));
        }

        if (hole.Top - Gap - card.Height >= Edge) {
            return new WpfPoint(X(hole.Left), hole.Top - Gap - card.Height);
        }

        // This fallback puts the card inside the area, overlapping the hole so that the card's
        // bottom-right corner sits Gap in from the hole's bottom-right.
        return new WpfPoint(X(hole.Right - card.Width - Gap), Y(hole.Bottom - card.Height - Gap));
    }

    /// <summary>
    /// The card's width is fixed at 360, so only its height varies in Follow's cache. Cycle keeps
    /// Tab focus inside the card.
    /// </summary>
    private Border BuildCard() {
        card.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        card.Width = 360;
        card.HorizontalAlignment = HorizontalAlignment.Left;
        card.VerticalAlignment = VerticalAlignment.Top;
        card.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.25 };
        KeyboardNavigation.SetTabNavigation(card, KeyboardNavigationMode.Cycle);

        counter.SetResourceReference(FrameworkElement.StyleProperty, "Text.Caption");
        title.FontSize = 15;
        title.FontWeight = FontWeights.SemiBold;
        title.TextWrapping = TextWrapping.Wrap;
        title.Margin = new Thickness(0, 4, 0, 0);
        text.TextWrapping = TextWrapping.Wrap;
        text.Margin = new Thickness(0, 6, 0, Gap);

        Button skip = new() { Content = "Пропустить", VerticalAlignment = VerticalAlignment.Center };
        skip.SetResourceReference(FrameworkElement.StyleProperty, "Button.Link");
        skip.SetResourceReference(Control.ForegroundProperty, "Brush.TextMuted");
        skip.Click += (_, _) => SkipRequested?.Invoke(this, EventArgs.Empty);

        back.Content = "Назад";
        back.MinWidth = 90;
        back.Margin = new Thickness(8, 0, 0, 0);
        back.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);

        next.SetResourceReference(FrameworkElement.StyleProperty, "Button.Accent");
        next.MinWidth = 90;
        next.Margin = new Thickness(8, 0, 0, 0);
        next.Click += (_, _) => NextRequested?.Invoke(this, EventArgs.Empty);

        DockPanel actions = new() { LastChildFill = false };
        // Right-docked children stack leftwards in add order, so next is rightmost with back
        // beside it. LastChildFill false stops back from stretching.
        DockPanel.SetDock(skip, Dock.Left);
        DockPanel.SetDock(next, Dock.Right);
        DockPanel.SetDock(back, Dock.Right);
        actions.Children.Add(skip);
        actions.Children.Add(next);
        actions.Children.Add(back);

        StackPanel body = new();
        body.Children.Add(counter);
        body.Children.Add(title);
        body.Children.Add(text);
        body.Children.Add(actions);
        card.Child = body;
        // Hidden rather than Collapsed keeps the card in layout, so its RenderSize is known before
        // it first appears.
        card.Visibility = Visibility.Hidden;
        return card;
    }

    private void OnLayoutUpdated(object? sender, EventArgs e) => Follow();

    /// <summary>Перестраивает затемнение, рамку и положение карточки, когда
    /// меняется подсветка, размер оверлея или размер карточки.</summary>
    private void Follow() {
        // Sizes are rounded so sub-pixel layout jitter does not count as a change. The method does
        // nothing until the overlay has a size.
        Size size = new(Math.Round(ActualWidth), Math.Round(ActualHeight));
        if (size.Width <= 0 || size.Height <= 0) return;

        Rect box = showing || acting ? Bounds(size) : Rect.Empty;
        Size span = new(Math.Round(card.RenderSize.Width), Math.Round(card.RenderSize.Height));
        // This early return keeps Follow from replacing the geometry and margins on every layout
        // pass when nothing moved. A null dim.Data forces the first build, and placed forces one
        // placement after Show.
        if (dim.Data is not null && box == hole && size == area && span == cardSize &&
            (placed || !showing)) {
            return;
        }

        hole = box;
        area = size;
        cardSize = span;
        // The hole's 8-pixel corner radius matches the frame's CornerRadius, so the border traces
        // the cut-out.
        RectangleGeometry outer = new(new Rect(size));
        dim.Data = hole.IsEmpty
            ? outer
            : new CombinedGeometry(
                GeometryCombineMode.Exclude,
                outer,
                new RectangleGeometry(hole, 8, 8));
        frame.Visibility = hole.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
        if (!hole.IsEmpty) {
            // The frame is aligned top-left, so its margin acts as its position.
            frame.Margin = new Thickness(hole.X, hole.Y, 0, 0);
            frame.Width = hole.Width;
            frame.Height = hole.Height;
        }

        // Without a card, placement is skipped and placed is left unchanged.
        if (!showing) return;
        WpfPoint point = PlaceCard(hole, span, size);
        card.Margin = new Thickness(Math.Round(point.X), Math.Round(point.Y), 0, 0);
        placed = true;
    }

    /// <summary>Границы цели в координатах оверлея с отступом; пусто, если
    /// цель не видна или не попадает в область.</summary>
    private Rect Bounds(Size size) {
        // Bounds returns empty for a missing, hidden or zero-size target, which removes the
        // cut-out.
        if (target is null || !target.IsVisible
            || target.ActualWidth <= 0 || target.ActualHeight <= 0) {
            return Rect.Empty;
        }

        try {
            // TransformToVisual throws InvalidOperationException when the target and overlay share
            // no common ancestor; the catch treats that as no target.
            Rect box = target
                .TransformToVisual(this)
                .TransformBounds(new Rect(target.RenderSize));
            // A 100×40 target at (50,60) becomes (44,54,112,52), which is then clipped to the
            // overlay. Bounds are rounded to match Follow's rounding for cache comparison.
            box.Inflate(Pad, Pad);
            box.Intersect(new Rect(size));
            return box.IsEmpty
                ? box
                : new Rect(Math.Round(box.X), Math.Round(box.Y), Math.Round(box.Width), Math.Round(box.Height));
        } catch (InvalidOperationException) {
            return Rect.Empty;
        }
    }

    private void OnWindowKey(object sender, KeyEventArgs e) {
        // Paused lets other UI take keyboard input while the overlay stays visible.
        if (!IsVisible || Paused?.Invoke() == true) return;

        switch (e.Key) {
            case Key.Escape:
                SkipRequested?.Invoke(this, EventArgs.Empty);
                break;
            // These keys advance only when the card is shown, but they are still marked handled in
            // the other modes.
            case Key.Enter or Key.PageDown or Key.Right:
                if (showing) {
                    NextRequested?.Invoke(this, EventArgs.Empty);
                }

                break;
            case Key.PageUp or Key.Left:
                if (showing && back.Visibility == Visibility.Visible) {
                    BackRequested?.Invoke(this, EventArgs.Empty);
                }

                break;
            // Tab and Space pass through only with focus inside the card, so its buttons work.
            // Elsewhere they are swallowed, keeping focus out of the dimmed UI.
            case Key.Tab or Key.Space:
                if (card.IsKeyboardFocusWithin) {
                    return;
                }

                break;
            case Key.System:
                // Alt+F4 is let through so the window can still close.
                if (e.SystemKey == Key.F4) {
                    return;
                }

                break;
        }

        // Every other key is marked handled, so the window beneath never receives it.
        e.Handled = true;
    }
}
