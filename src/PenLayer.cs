/*
 * Lays an annotation surface over a page: a Grid holds a ScrollViewer, and inside it a fixed-size
 * content container stacks the optional background, an InkCanvas, a non-hit-testable overlay and a
 * handles canvas; a ruler layer sits above the scroll viewer. Pen and marker strokes are drawn by
 * the InkCanvas itself using attributes set in Apply, while eraser, shape, arrow, text and
 * selection clicks are caught first in preview handlers and run by this class. Changes to
 * Ink.Strokes arrive in OnStrokesChanged and become undo steps, unless they are merged into an
 * open batch or come from undo/redo replay; moves and rotations instead push steps built from
 * clones taken by BeginMove. Export hides the overlay and handles and paints the content container
 * through a VisualBrush into a bitmap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeNor;

/// <summary>
/// Kalem katmanı: sayfanın üzerine yerleştirilen, arka planla birlikte kaydırılan bir
/// WPF InkCanvas. Çizim gerçek zamanlıdır (akışkan); her biten vuruş geri alınabilir.
/// </summary>
public class PenLayer : Grid
{
    /// <summary>
    /// Holds the single stroke collection that is the annotation content; every undo step refers to
    /// stroke objects that live in Ink.Strokes.
    /// </summary>
    public InkCanvas Ink { get; } = new InkCanvas();

    /// <summary>Bir geri alınabilir adım = bir vuruşun veya silmenin getirdiği değişiklik.</summary>
    private record Step(StrokeCollection Added, StrokeCollection Removed);

    /// <summary>
    /// Any newly recorded change clears _redo, so redo only works right after undo.
    /// </summary>
    private readonly Stack<Step> _undo = new();
    private readonly Stack<Step> _redo = new();
    private PenOptions _opt = new();
    /// <summary>
    /// Raised during Replay so OnStrokesChanged ignores the changes that undo and redo make;
    /// without it an undo would be recorded as a fresh step and would clear the redo stack.
    /// </summary>
    private bool _replaying;

    /// <summary>
    /// Set by recorded changes, replays, opening a text box and a paper change while strokes exist;
    /// this class never clears it.
    /// </summary>
    public bool Dirty { get; set; }

    public PdfView? Pdf { get; set; }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public event Action? HistoryChanged;
    /// <summary>
    /// Reports the top and bottom of the visible vertical range in content units on every scroll
    /// change.
    /// </summary>
    public event Action<double, double>? ViewportChanged;

    private readonly ScrollViewer _scroll;
    private readonly Grid _content;
    /// <summary>
    /// Page size clamped to at least 1, so the content never collapses and RenderFull never divides
    /// by zero.
    /// </summary>
    private readonly double _baseW, _baseH;
    /// <summary>
    /// While non-null, stroke changes are folded into this step and EndBatch pushes it once, so one
    /// gesture gives one undo step.
    /// </summary>
    private Step? _batch;
    /// <summary>
    /// Not hit-testable, so the eraser cursor and the shape preview never take clicks meant for the
    /// InkCanvas.
    /// </summary>
    private readonly Canvas _overlay = new() { IsHitTestVisible = false };
    private readonly EraserCursor _eraser = new();
    private readonly StrokePreview _preview = new();
    private bool _rotating;
    private Point _rotCenter;
    /// <summary>
    /// _rotStart is the pointer angle in degrees at the press and _rotApplied is the angle already
    /// applied to the strokes, so each move applies only the difference.
    /// </summary>
    private double _rotStart, _rotApplied;
    private readonly Canvas _rulerLayer = new();
    private readonly Canvas _handles = new();   // kalemden üstte: tıklanınca yakala
    private TextBox? _editor;
    private TextStroke? _editing;
    private bool _dragging;
    private Point _dragStart, _lastPoint;
    /// <summary>
    /// _moveOriginals are the selected stroke objects that get transformed in place; _moveCopies
    /// are clones taken beforehand that keep the old geometry for the Removed side of the step.
    /// </summary>
    private StrokeCollection? _moveOriginals, _moveCopies;   // taşıma adımı için

    public Ruler Ruler { get; } = new() { Visibility = Visibility.Collapsed };
    private readonly RotateHandle _rotate = new();
    private readonly bool _blank;
    public PenLayer(UIElement? background, double width, double height)
    {
        Background = Brushes.White;   // panonun dışındaki içerik görünmesin diye klip
        ClipToBounds = true;
        _blank = background is null;
        // Zero or negative sizes become 1.
        _baseW = Math.Max(1, width);
        _baseH = Math.Max(1, height);

        // Arka plan ve çizim, birlikte ölçeklenen sabit boyutlu bir içerik kabının içinde.
        _content = new Grid
        {
            Width = _baseW, Height = _baseH,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.White,
        };
        // Added first, so the ink, overlay and handles added later draw above the page.
        if (background is not null)
            _content.Children.Add(background);

        Ink.Background = Brushes.Transparent;
        // The 14x14 shape is used by the InkCanvas's own erase modes; the inverted mode (the
        // stylus's eraser end) removes whole strokes.
        Ink.EraserShape = new EllipseStylusShape(14, 14);
        Ink.EditingModeInverted = InkCanvasEditingMode.EraseByStroke;
        // Z-order is page, ink, overlay, handles; the handles canvas is last so the rotate handle
        // and the text editor get clicks before the ink does.
        _content.Children.Add(Ink);
        _overlay.Children.Add(_preview);
        _overlay.Children.Add(_eraser);
        _content.Children.Add(_overlay);
        _handles.Children.Add(_rotate);
        _content.Children.Add(_handles);

        // Pixel scrolling, no touch panning and no focus, so keyboard focus stays with the ink or
        // the text editor.
        _scroll = new ScrollViewer
        {
            Content = _content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            CanContentScroll = false,
            PanningMode = PanningMode.None,
            Focusable = false,
        };
        // ScrollChanged also fires when the viewport size changes, so the content is refitted
        // before the visible range is reported.
        _scroll.ScrollChanged += (s, e) =>
        {
            FitToViewport();
            ViewportChanged?.Invoke(_scroll.VerticalOffset, _scroll.VerticalOffset + _scroll.ViewportHeight);
        };
        SizeChanged += (s, e) => FitToViewport();
        Children.Add(_scroll);
        // The ruler layer is a sibling of the scroll viewer, not part of the scrolled content, so
        // the ruler stays put while the page scrolls.
        _rulerLayer.Children.Add(Ruler);
        Children.Add(_rulerLayer);

        // Çizim/silme/şekil araçları önce BURAYA gelir: aksi halde vuruş bizimkiden önce
        // InkCanvas üzerinde başlayıp çizgiyi oraya bırakıyordu (çift çizgi).
        Ink.PreviewMouseLeftButtonDown += OnToolDown;
        Ink.PreviewMouseMove += OnToolMove;
        Ink.PreviewMouseLeftButtonUp += OnToolUp;
        // While dragging, the mouse is captured, so the eraser cursor is only hidden when the
        // pointer leaves without a gesture in progress.
        Ink.MouseLeave += (s, e) => { if (!_dragging) _eraser.Visibility = Visibility.Collapsed; };
        // If capture is lost mid-drag, the gesture still ends; a null end point makes
        // FinishGesture use the last move position.
        Ink.LostMouseCapture += (s, e) => { if (_dragging) FinishGesture(null); };
        Ink.StrokeCollected += OnStrokeCollected;
        // Moving and Resizing fire before the InkCanvas transforms the selection, so BeginMove
        // snapshots it first; Moved and Resized then push the step.
        Ink.SelectionMoving += (s, e) => BeginMove();
        Ink.SelectionResizing += (s, e) => BeginMove();
        Ink.SelectionMoved += (s, e) => { EndMove(); UpdateRotateHandle(); };
        Ink.SelectionResized += (s, e) => { EndMove(); UpdateRotateHandle(); };

        Ink.SelectionChanged += (s, e) => UpdateRotateHandle();
        // Keeps the rotate handle in line with the selection after every history change, including
        // undo and redo.
        HistoryChanged += UpdateRotateHandle;

        _rotate.MouseLeftButtonDown += OnRotateDown;
        _rotate.MouseMove += OnRotateMove;
        _rotate.MouseLeftButtonUp += OnRotateUp;
        _rotate.LostMouseCapture += (s, e) => { if (_rotating) OnRotateUp(null, null); };

        // İçerik kabının önizleme olayları: kaydırma her üst öğenin önüne geçer.
        // Kaydırma yalnızca Kaydır modunda yapılır.
        _content.PreviewMouseLeftButtonDown += OnPanDown;
        _content.PreviewMouseMove += OnPanMove;
        _content.PreviewMouseLeftButtonUp += OnPanUp;
        // Clears the pan flag whenever capture goes away, even without a mouse-up.
        _content.LostMouseCapture += (s, e) => _panning = false;

        // Every add, remove, replace or clear on the stroke collection passes through here into
        // the undo history.
        Ink.Strokes.StrokesChanged += OnStrokesChanged;
    }

    /// <summary>İçeriği en az görünüm alanı kadar büyütür; sayfa daha büyükse kendi boyutunda kalır.</summary>
    private void FitToViewport()
    {
        // Before the scroll viewer has measured, the viewport is 0, so the layer's own size is
        // used instead.
        double w = _scroll.ViewportWidth > 0 ? _scroll.ViewportWidth : ActualWidth;
        double h = _scroll.ViewportHeight > 0 ? _scroll.ViewportHeight : ActualHeight;
        // Example: a 600x800 page in a 1000x700 viewport becomes 1000x800 content, which fills the
        // width and still scrolls vertically.
        double nw = Math.Max(_baseW, w);
        double nh = Math.Max(_baseH, h);
        // The 0.5 threshold stops tiny size differences from resetting the size, which would
        // trigger layout and another ScrollChanged.
        if (Math.Abs(_content.Width - nw) > 0.5) _content.Width = nw;
        if (Math.Abs(_content.Height - nh) > 0.5) _content.Height = nh;
    }

    /// <summary>Sayfayı verilen dikey konum başlarken gösterir.</summary>
    public void ScrollToStart(double y)
    {
        // Negative positions are clamped to the top.
        void Do() => _scroll.ScrollToVerticalOffset(Math.Max(0, y));
        // Before loading, the scroll is put off until the first Loaded, which detaches the
        // handler, and then dispatched at Loaded priority, so the scroll viewer has an extent to
        // scroll within.
        if (IsLoaded) Do();
        else
        {
            RoutedEventHandler? once = null;
            once = (s, e) => { Loaded -= once; Dispatcher.BeginInvoke((Action)Do, System.Windows.Threading.DispatcherPriority.Loaded); };
            Loaded += once;
        }
    }

    // ------------- Kaydırma aracı -------------
    private bool _panMode;
    private bool _panning;
    private Point _panStart;
    private double _panH, _panV;

    private void OnPanDown(object sender, MouseButtonEventArgs e)
    {
        if (!_panMode) return;
        _panning = true;
        // Measured against the layer rather than the content, because the content moves as it
        // scrolls and would feed back into the delta.
        _panStart = e.GetPosition(this);
        _panH = _scroll.HorizontalOffset;
        _panV = _scroll.VerticalOffset;
        // Capture keeps moves arriving when the pointer leaves the content during a drag.
        _content.CaptureMouse();
        e.Handled = true;
    }
    private void OnPanMove(object sender, MouseEventArgs e)
    {
        if (!_panning) return;
        var p = e.GetPosition(this);
        // The content follows the pointer: dragging 50 to the right from offset 200 asks for
        // offset 150.
        _scroll.ScrollToHorizontalOffset(_panH - (p.X - _panStart.X));
        _scroll.ScrollToVerticalOffset(_panV - (p.Y - _panStart.Y));
        e.Handled = true;
    }
    private void OnPanUp(object sender, MouseButtonEventArgs e)
    {
        if (!_panning) return;
        _panning = false;
        _content.ReleaseMouseCapture();
        e.Handled = true;
    }

    // ------------- Geri al -------------
    private void OnStrokesChanged(object? sender, System.Windows.Ink.StrokeCollectionChangedEventArgs e)
    {
        if (_replaying) return;
        // Inside a batch the change is merged instead of pushed.
        if (_batch is not null) { Merge(_batch, e.Added, e.Removed); return; }   // toplu adım
        // Copied into new collections so the step holds its own lists of the strokes involved.
        _undo.Push(new Step(new StrokeCollection(e.Added), new StrokeCollection(e.Removed)));
        _redo.Clear();
        Dirty = true;
        HistoryChanged?.Invoke();
    }

    private static void Merge(Step step, StrokeCollection added, StrokeCollection removed)
    {
        foreach (Stroke s in removed)
        {
            // Example: an eraser splits stroke A into B and C (A removed, B and C added), then
            // erases B in the same sweep. B leaves Added instead of joining Removed, so undo
            // removes C and restores A.
            if (step.Added.Contains(s)) step.Added.Remove(s);   // bu adımda eklenip siliniyorsa sayılmasın
            else step.Removed.Add(s);
        }
        foreach (Stroke s in added) step.Added.Add(s);
    }

    private void BeginBatch(bool continueLast = false)
    {
        // Nested calls do nothing; EditText followed by StartText therefore shares one batch.
        if (_batch is not null) return;
        // İstenirse önceki adım yığından alınıp yeni değişiklikle tek adımda birleştirilir.
        _batch = continueLast && _undo.Count > 0 ? _undo.Pop() : new Step(new StrokeCollection(), new StrokeCollection());
    }

    private void EndBatch()
    {
        var b = _batch;
        _batch = null;
        // An empty batch, such as an eraser press that touched nothing, pushes no step but still
        // notifies listeners.
        if (b is null || (b.Added.Count == 0 && b.Removed.Count == 0)) { HistoryChanged?.Invoke(); return; }
        _undo.Push(b);
        _redo.Clear();
        Dirty = true;
        HistoryChanged?.Invoke();
    }

    public void Undo()
    {
        // Closes any open text box first; its batch is pushed, so this undo then takes back that
        // edit.
        CommitText();
        if (_undo.Count == 0) return;
        var s = _undo.Pop();
        // Clears the selection before strokes leave the canvas.
        Ink.Select(new StrokeCollection());   // geri alınan vuruş hâlâ seçili görünüyordu
        Replay(() => { Ink.Strokes.Remove(s.Added); Ink.Strokes.Add(s.Removed); });
        _redo.Push(s);
        HistoryChanged?.Invoke();
    }
    public void Redo()
    {
        CommitText();
        if (_redo.Count == 0) return;
        var s = _redo.Pop();
        Ink.Select(new StrokeCollection());
        Replay(() => { Ink.Strokes.Remove(s.Removed); Ink.Strokes.Add(s.Added); });
        _undo.Push(s);
        HistoryChanged?.Invoke();
    }

    private void Replay(Action a)
    {
        _replaying = true;
        try { a(); }
        catch { /* aynı seçili vuruşu iki kez yeniden yerleştirme gibi tekrar girişler */ }
        finally { _replaying = false; }
        Dirty = true;
    }

    public void ClearAll()
    {
        CommitText();
        // Clear raises a single change event, so clearing everything is one undo step.
        if (Ink.Strokes.Count > 0) Ink.Strokes.Clear();
    }

    public void Apply(PenOptions o)
    {
        _opt = o;
        var tool = o.Tool;
        // An open editor is restyled if the text tool stays active and stamped for any other tool.
        if (_editor is not null)
        {
            if (tool == PenTool.Metin) StyleEditor(_editor);   // renk/kalınlık düzenleme sırasında da uygulansın
            else CommitText();
        }
        // Pan mode is read by the content's preview handlers.
        _panMode = tool == PenTool.Kaydir;
        _content.Cursor = _panMode ? Cursors.Hand : null;
        _eraser.Visibility = Visibility.Collapsed;
        if (tool != PenTool.Sec) Ink.Select(new StrokeCollection());   // başka araca geçince seçimi kaldır
        UpdateRotateHandle();
        // Kalem dışındaki araçlarda InkCanvas kendisi çizmez.
        switch (tool)
        {
            case PenTool.Kaydir:
                Ink.EditingMode = InkCanvasEditingMode.None;
                Ink.Cursor = null;
                break;
            case PenTool.Silgi:
                Ink.EditingMode = InkCanvasEditingMode.None;
                // The pointer is hidden because the eraser footprint is drawn in the overlay
                // instead.
                Ink.Cursor = Cursors.None;     // imleç özel silgi göstergesi
                break;
            case PenTool.Sekil:
            case PenTool.Ok:
                Ink.EditingMode = InkCanvasEditingMode.None;   // çizgi kendimizinkiyle çizilir
                Ink.Cursor = Cursors.Cross;
                break;
            case PenTool.Metin:
                Ink.EditingMode = InkCanvasEditingMode.None;
                Ink.Cursor = Cursors.IBeam;
                break;
            case PenTool.Sec:
                Ink.EditingMode = InkCanvasEditingMode.Select;   // nesne taşıma/yeniden boyutlandırma
                Ink.Cursor = null;
                break;
            // The default branch covers the pen and the marker, the only tools the InkCanvas draws
            // itself.
            default:
                Ink.Cursor = null;
                Ink.EditingMode = InkCanvasEditingMode.Ink;
                var c = o.Color;
                if (tool == PenTool.Marker)
                    Ink.DefaultDrawingAttributes = new DrawingAttributes
                    {
                        Color = Color.FromRgb(c.R, c.G, c.B),   // marker hep belirgin, şeffaflık yok
                        IsHighlighter = true,
                        StylusTip = StylusTip.Rectangle,
                        Width = Math.Max(4, o.Size * 2.5), Height = Math.Max(10, o.Size * 6),  // en az 4: ince marker olmuyordu
                        IgnorePressure = true,
                        FitToCurve = true
                    };
                else
                {
                    // Opaklık vuruşa doğrudan gömülsün: ayrı şeffaflık ayarında InkCanvas alfayı
                    // uygularken vuruşu içte kendi üstüne çiziyordu.
                    byte a = (byte)Math.Round(Math.Clamp(o.Opacity, 0.05, 1) * 255);
                    Ink.DefaultDrawingAttributes = new DrawingAttributes
                    {
                        Color = Color.FromArgb(a, c.R, c.G, c.B),
                        StylusTip = StylusTip.Ellipse,
                        Width = o.Size, Height = o.Size,
                        IgnorePressure = !o.Pressure,
                        FitToCurve = true
                    };
                }
                break;
        }
    }

    /// <summary>Arka planı olmayan boş pano.</summary>
    public bool IsBlank => _blank;

    public string PaperName => _paper;

    /// <summary>Kâğıt türünü değiştirir; tanınmayan ad beyaz kâğıt sayılır.</summary>
    public void SetPaper(string name)
    {
        // Only the exact kraft name is kept; any other name falls back to the white paper.
        _paper = name == Paper.Kraft ? Paper.Kraft : Paper.White;
        var b = Paper.Brush(_paper);
        _content.Background = b;
        Background = b;
        // A paper change only marks the layer dirty if there are strokes or it was already dirty.
        Dirty = Dirty || Ink.Strokes.Count > 0;
    }

    /// <summary>Cetvelin görünürlüğü.</summary>
    public bool RulerVisible
    {
        get => Ruler.Visibility == Visibility.Visible;
        set => Ruler.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    private string _paper = Paper.White;

    /// <summary>Vuruş bitince, cetvelin bir kenarı boyunca çizilmişse düz bir çizgiye çevrilir.</summary>
    private void OnStrokeCollected(object? sender, InkCanvasStrokeCollectedEventArgs e)
    {
        // Object strokes and strokes with fewer than two points are never snapped.
        if (!RulerVisible || e.Stroke is IObjectStroke || e.Stroke.StylusPoints.Count < 2) return;
        GeneralTransform t;
        // The transform fails if the ruler and the ink share no visual ancestor; then nothing
        // snaps.
        try { t = Ruler.TransformToVisual(Ink); } catch { return; }
        var pts = e.Stroke.StylusPoints.Select(p => (Point)p).ToList();
        // Snap tolerance grows with stroke width: width 2 gives 14 and width 8 gives 22.
        double tol = Math.Max(14, e.Stroke.DrawingAttributes.Width * 1.5 + 10);
        foreach (var (a0, a1) in Ruler.EdgesLocal)
        {
            var a = t.Transform(a0);
            var d = t.Transform(a1) - a;
            double len = d.Length;
            if (len < 1) continue;
            var u = d / len;                         // kenar boyunca
            // Each point is split into its distance along the edge (rel·u) and across it (rel·n).
            var n = new Vector(-u.Y, u.X);           // kenarın dik ekseni
            bool ok = true; double tmin = double.MaxValue, tmax = double.MinValue;
            foreach (var p in pts)
            {
                var rel = p - a;
                double dist = Math.Abs(rel * n);
                double t2 = rel * u;
                // Every point must lie within tol of the edge line and within the edge's length
                // stretched by tol at both ends; one outlier rules the edge out.
                if (dist > tol || t2 < -tol || t2 > len + tol) { ok = false; break; }
                tmin = Math.Min(tmin, t2);
                tmax = Math.Max(tmax, t2);
            }
            // The projected span must be at least 4 long, so a dot near the edge is left alone.
            if (!ok || tmax - tmin < 4) continue;
            // Çizgi, vuruşun başladığı taraftan kenara yarım kalınlık kadar kaydırılır
            // ki cetvelin üstüne binmesin.
            int side = (pts[0] - a) * n >= 0 ? 1 : -1;
            double off = e.Stroke.DrawingAttributes.Width / 2 * side;
            var p1 = a + u * tmin + n * off;
            var p2 = a + u * tmax + n * off;
            var da = e.Stroke.DrawingAttributes.Clone();
            da.FitToCurve = false;                   // artık düzgün, fazlalık düğüm yok
            da.IgnorePressure = true;
            // The replacement is a two-point stroke from the smallest to the largest projection
            // along the edge.
            var line = new Stroke(new StylusPointCollection { new StylusPoint(p1.X, p1.Y), new StylusPoint(p2.X, p2.Y) }, da);
            // The freehand stroke's own step is already on the stack, so it is reopened and the
            // swap joins it.
            BeginBatch(true);
            Ink.Strokes.Replace(e.Stroke, new StrokeCollection { line });
            EndBatch();
            // The first edge that fits wins.
            return;
        }
    }

    private void OnToolDown(object sender, MouseButtonEventArgs e)
    {
        var pos = e.GetPosition(Ink);
        if (_opt.Tool == PenTool.Sec)
        {
            Ink.Focus();
            // Seçimin içine tıklanırsa taşıma InkCanvas'a bırakılır.
            if (Ink.GetSelectedStrokes().Count > 0 && Ink.GetSelectionBounds().Contains(pos)) return;
            // Nesne (metin kutusu/çerçeve) üzerindeyse doğrudan o seçilir.
            for (int i = Ink.Strokes.Count - 1; i >= 0; i--)
                if (Ink.Strokes[i] is IObjectStroke o && o.ContainsPoint(pos))
                {
                    Ink.Select(new StrokeCollection { Ink.Strokes[i] });
                    e.Handled = true;
                    return;
                }
            // Anywhere else the press stays unhandled and the InkCanvas does its own selection.
            return;
        }
        if (_opt.Tool == PenTool.Metin)
        {
            e.Handled = true;
            // With a box open, a click only stamps it; a second click is needed to start another
            // box.
            if (_editor is not null) { CommitText(); return; }   // açık kutu varken tıklamak onu damgalar
            // Var olan yazı kutusuna tıklanınca yazı düzenlenir.
            for (int i = Ink.Strokes.Count - 1; i >= 0; i--)
                if (Ink.Strokes[i] is TextStroke ts && ts.ContainsPoint(pos))
                {
                    EditText(ts);
                    return;
                }
            // A click on empty space opens a new empty box at the pointer with the default width.
            StartText(pos, "", null);
            return;
        }
        // Pen and marker presses pass through to the InkCanvas.
        if (_opt.Tool != PenTool.Silgi && _opt.Tool != PenTool.Sekil && _opt.Tool != PenTool.Ok) return;
        _dragging = true;
        _dragStart = _lastPoint = pos;
        // Capture keeps move and up events arriving even outside the canvas.
        Ink.CaptureMouse();
        if (_opt.Tool == PenTool.Silgi)
        {
            // Bütün süpürme tek geri alma adımı olur.
            BeginBatch();
            _eraser.MoveTo(pos, EraserCursor.SizeFor(_opt.Size));
            // A press without movement still erases under the pointer.
            EraseAlong(pos, pos);
        }
        e.Handled = true;
    }

    private void OnToolMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(Ink);
        if (_opt.Tool == PenTool.Silgi)
        {
            // The eraser footprint follows the pointer even when no button is held.
            _eraser.MoveTo(pos, EraserCursor.SizeFor(_opt.Size));
            // Erases the segment from the previous point, so fast moves leave no gaps.
            if (_dragging && e.LeftButton == MouseButtonState.Pressed) EraseAlong(_lastPoint, pos);
            _lastPoint = pos;
        }
        else if (_opt.Tool == PenTool.Sekil || _opt.Tool == PenTool.Ok)
        {
            if (_dragging)
            {
                var shape = DragKind;
                // The preview is rebuilt from the drag start on every move, with the Shift state
                // read live.
                var pts = ShapeInfo.Points(shape, _dragStart, pos,
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                _preview.Stroke = ShapeStroke.Create(shape, pts, _opt);
                _lastPoint = pos;
                e.Handled = true;
            }
        }
    }

    private void OnToolUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        FinishGesture(e.GetPosition(Ink));
        e.Handled = true;
    }

    private void FinishGesture(Point? end)
    {
        _dragging = false;
        if (Ink.IsMouseCaptured) Ink.ReleaseMouseCapture();
        // Closes the eraser batch, and any other batch still open when the gesture ends.
        if (_opt.Tool == PenTool.Silgi || _batch is not null)
            EndBatch();                              // süpürme tek geri alma adımı
        if (_opt.Tool == PenTool.Sekil || _opt.Tool == PenTool.Ok)
        {
            _preview.Stroke = null;
            var p = end ?? _lastPoint;
            // Drags shorter than 3 add nothing, so a plain click leaves no tiny shape.
            if ((p - _dragStart).Length >= 3)
            {
                var shape = DragKind;
                var pts = ShapeInfo.Points(shape, _dragStart, p, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                Ink.Strokes.Add(ShapeStroke.Create(shape, pts, _opt));
            }
        }
    }

    // ------------- Metin -------------
    private ShapeKind DragKind => _opt.Tool == PenTool.Ok ? ShapeKind.Ok : _opt.Shape;

    public bool IsEditingText => _editor is not null;

    /// <summary>Seçenekler düzenleme kutusuna anında uygulanır: yazarken de renk/kalınlık
    /// seçilebilir.</summary>
    private void StyleEditor(TextBox tb)
    {
        var o = _opt;
        tb.FontFamily = TextStroke.Font;
        tb.FontSize = o.FontSize;
        tb.FontWeight = o.Bold ? FontWeights.Bold : FontWeights.Normal;
        tb.Foreground = new SolidColorBrush(o.WithAlpha(o.Color));
        tb.CaretBrush = new SolidColorBrush(Color.FromRgb(o.Color.R, o.Color.G, o.Color.B));
        tb.Background = o.Fill ? new SolidColorBrush(o.WithAlpha(o.FillColor)) : Brushes.Transparent;
        // Without a frame the editor still gets a 1-wide border so the box stays visible while
        // typing.
        double bw = o.Border ? Math.Max(1, o.Size) : 1;   // çerçeve açık değilse yine de sınır görünsün diye ince varsayılan
        tb.BorderThickness = new Thickness(bw);
        // The frame flag is kept in Tag because CommitText reads it back to decide whether the
        // stamped text has a border.
        tb.Tag = o.Border;                                // çerçeve açık mı (damgalarken okunur)
        tb.BorderBrush = o.Border ? new SolidColorBrush(o.WithAlpha(o.BorderColor))
                                  : new SolidColorBrush(Color.FromArgb(110, 120, 120, 120));
        tb.Padding = new Thickness(4);
    }

    private void StartText(Point topLeft, string text, double? width)
    {
        // Opens the batch that CommitText closes, so the whole edit is one undo step.
        BeginBatch();
        var tb = new TextBox
        {
            Text = text,
            AcceptsReturn = true, AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            Width = width ?? 280, MinHeight = 24,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        StyleEditor(tb);
        // Esc yazıyı damgalar.
        tb.PreviewKeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                CommitText();
                e.Handled = true;
            }
        };
        Canvas.SetLeft(tb, topLeft.X);
        Canvas.SetTop(tb, topLeft.Y);
        // Hosted on the handles canvas above the ink; see the existing note.
        _handles.Children.Add(tb);       // kalemden üstte: aksi halde düzenlerken çiziliyordu
        _editor = tb;
        Dirty = true;
        // Focus is put off to Input priority, so the box is in the tree and the creating click has
        // finished before it takes focus and the caret goes to the end.
        Dispatcher.BeginInvoke((Action)(() => { tb.Focus(); Keyboard.Focus(tb); tb.CaretIndex = tb.Text.Length; }),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Var olan yazıyı düzenleyici kutuda açıp çizimden çıkarır.</summary>
    private void EditText(TextStroke ts)
    {
        var m = ts.Placement;
        // The old stroke is removed inside the batch; StartText's own BeginBatch then does
        // nothing, so the removal and the later stamp are one step.
        BeginBatch();                        // çıkarma da geri alınır: geri al = yazı geri gelir
        Ink.Strokes.Remove(ts);
        _editing = ts;
        // Dik yazıda kutu yazının kendi sol üst köşesinde açılır.
        StartText(ts.IsUpright ? ts.TopLeft : ts.GetBounds().TopLeft,
                  ts.Text, ts.BaseSize.Width * (ts.IsUpright ? m.M11 : 1));
        _editor!.FontSize = ts.FontSize * (ts.IsUpright ? m.M22 : 1);
        _editor.FontWeight = ts.Bold ? FontWeights.Bold : FontWeights.Normal;
        _editor.Foreground = new SolidColorBrush(ts.DrawingAttributes.Color);
        if (ts.Background is Color bg) _editor.Background = new SolidColorBrush(bg);
        else _editor.Background = Brushes.Transparent;
        // The old stroke's border and colours override the current options, so reopening keeps its
        // look.
        _editor.Tag = ts.BorderColor.HasValue;
        if (ts.BorderColor is { } bc) { _editor.BorderBrush = new SolidColorBrush(bc); _editor.BorderThickness = new Thickness(ts.BorderWidth); }
        else { _editor.BorderBrush = new SolidColorBrush(Color.FromArgb(110, 120, 120, 120)); _editor.BorderThickness = new Thickness(1); }
    }

    /// <summary>Metin kutusunu damgalar; boşsa hiçbir şey eklemez.</summary>
    public void CommitText()
    {
        var tb = _editor;
        if (tb is null) return;
        // Editor state is cleared before anything else, so a second call returns at once.
        _editor = null;
        _editing = null;
        _handles.Children.Remove(tb);
        // Trailing whitespace is trimmed; blank text adds no stroke, but the batch still ends, so
        // clearing an existing text leaves a step that removes it.
        string text = tb.Text.TrimEnd();
        if (text.Length > 0)
        {
            var tl = new Point(Canvas.GetLeft(tb), Canvas.GetTop(tb));
            // Forces layout so ActualWidth and ActualHeight match the current text.
            tb.UpdateLayout();
            double w = tb.ActualWidth > 0 ? tb.ActualWidth : tb.Width;
            bool border = tb.Tag is true;
            double bw = border ? Math.Max(1, tb.BorderThickness.Left) : 0;
            var color = (tb.Foreground as SolidColorBrush)?.Color ?? _opt.Color;
            Color? fill = tb.Background is SolidColorBrush fb && fb.Color.A > 0 ? fb.Color : null;
            Color? bcol = border ? (tb.BorderBrush as SolidColorBrush)?.Color : null;
            bool bold = tb.FontWeight == FontWeights.Bold;
            // Padding is 6 plus the border: border 2 on a 280-wide box formats the text to 264.
            double pad = TextStroke.Pad + bw;   // iç boşluk + çerçeve
            var ft = TextStroke.Format(text, tb.FontSize, bold, Brushes.Black, w - pad * 2, 1);
            // The stamp is at least as tall as the box was.
            double h = Math.Max(tb.ActualHeight, ft.Height + pad * 2);
            var rect = new Rect(tl, new Size(w, h));
            var ts = new TextStroke(
                ShapeInfo.ToStylus(new[] { rect.TopLeft, rect.TopRight, rect.BottomRight, rect.BottomLeft, rect.TopLeft }),
                new DrawingAttributes { Color = color, Width = 1, Height = 1, IgnorePressure = true, FitToCurve = false },
                text, tb.FontSize, bold, rect.Size, fill, bcol, Math.Max(1, bw));
            Ink.Strokes.Add(ts);
        }
        // Closes the batch opened in StartText.
        EndBatch();   // düzenleme de geri alınır: silinen kutu geri gelir
        Keyboard.ClearFocus();
    }

    // ------------- Nesneyi döndürme -------------
    /// <summary>Döndürme tutamacını seçimin üst ortasında gösterir; seçim yoksa gizler.</summary>
    private void UpdateRotateHandle()
    {
        // The handle only shows in the select tool.
        var sel = _opt.Tool == PenTool.Sec ? Ink.GetSelectedStrokes() : null;
        if (sel is null || sel.Count == 0)
        {
            if (!_rotating) _rotate.Visibility = Visibility.Collapsed;
            return;
        }
        // During a rotation OnRotateMove places the handle, so it is not moved back here.
        if (_rotating) return;
        var b = Ink.GetSelectionBounds();
        Canvas.SetLeft(_rotate, (b.X + b.Width / 2) - RotateHandle.R);
        // Placed 40 above the selection's top, clamped to 0 so it stays inside the content.
        Canvas.SetTop(_rotate, Math.Max(0, b.Y - 40));
        _rotate.Visibility = Visibility.Visible;
    }

    private void OnRotateDown(object sender, MouseButtonEventArgs e)
    {
        if (Ink.GetSelectedStrokes().Count == 0) return;
        var b = Ink.GetSelectionBounds();
        _rotCenter = new Point(b.X + b.Width / 2, b.Y + b.Height / 2);
        var p = e.GetPosition(Ink);
        // Angle from the selection center to the pointer, in degrees.
        _rotStart = Math.Atan2(p.Y - _rotCenter.Y, p.X - _rotCenter.X) * 180 / Math.PI;
        _rotApplied = 0;
        // Snapshots the selection so the whole rotation becomes one step at release.
        BeginMove();     // dönme tek geri alma adımı
        _rotating = true;
        _rotate.CaptureMouse();
        e.Handled = true;
    }

    private void OnRotateMove(object sender, MouseEventArgs e)
    {
        if (!_rotating) return;
        var p = e.GetPosition(Ink);
        double angle = Math.Atan2(p.Y - _rotCenter.Y, p.X - _rotCenter.X) * 180 / Math.PI - _rotStart;
        // Shift snaps to 15° multiples: 37° becomes 30°.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) angle = Math.Round(angle / 15) * 15;
        // Only the change since the last move is applied: from 30° applied to 45° wanted, the
        // strokes turn by another 15°.
        double delta = angle - _rotApplied;
        if (Math.Abs(delta) < 0.01) return;
        var m = Matrix.Identity;
        m.RotateAt(delta, _rotCenter.X, _rotCenter.Y);
        // Points are transformed in place; false leaves the stylus tip shape unrotated.
        foreach (var s in Ink.GetSelectedStrokes()) s.Transform(m, false);
        _rotApplied = angle;
        Canvas.SetLeft(_rotate, p.X - RotateHandle.R);
        Canvas.SetTop(_rotate, p.Y - RotateHandle.R);
        e.Handled = true;
    }

    private void OnRotateUp(object? sender, MouseButtonEventArgs? e)
    {
        if (!_rotating) return;
        _rotating = false;
        if (_rotate.IsMouseCaptured) _rotate.ReleaseMouseCapture();
        var sel = Ink.GetSelectedStrokes();
        // A step is recorded only if the strokes actually turned; otherwise the snapshot is
        // dropped.
        if (Math.Abs(_rotApplied) > 0.01) EndMove();
        else _moveOriginals = _moveCopies = null;
        // Reselects the same stroke objects after the rotation.
        Ink.Select(sel);
        UpdateRotateHandle();
        if (e is not null) e.Handled = true;
    }

    private StyleChange? _restyleKind;
    /// <summary>
    /// With _restyleKind, lets repeated restyles of the same kind fold into one step.
    /// </summary>
    private Step? _restyleStep;   // son biçim değişikliğinin adımı: aynı türden sonraki ona eklenir

    public void RotateSelection(double degrees)
    {
        var sel = Ink.GetSelectedStrokes();
        if (sel.Count == 0) return;
        var b = Ink.GetSelectionBounds();
        BeginMove();
        var m = Matrix.Identity;
        // Rotates about the selection's center; positive degrees turn clockwise in WPF's
        // downward-y coordinates.
        m.RotateAt(degrees, b.X + b.Width / 2, b.Y + b.Height / 2);
        foreach (var s in sel) s.Transform(m, false);
        EndMove();
        Ink.Select(sel);
        UpdateRotateHandle();
    }

    // ------------- Silgi -------------
    /// <summary>Silgiyi a'dan b'ye süpürür: nesneler süpürülen alana değince bütün silinir,
    /// çizgiler ayara göre bütün ya da yalnız dokunulan kısmıyla silinir.</summary>
    private void EraseAlong(Point a, Point b)
    {
        // Partial erasing hit-tests the path a→b with a rectangle the size of the eraser
        // footprint.
        var footprint = EraserCursor.SizeFor(_opt.Size);
        var shape = new RectangleStylusShape(footprint.Width, footprint.Height);
        var clip = new[] { a, b };
        Geometry? swept = null;
        // Iterates over a copy because strokes are removed and replaced during the loop.
        foreach (var s in Ink.Strokes.ToList())
        {
            if (s is IObjectStroke o)
            {
                // The swept area is only built when an object stroke is met, and then only once
                // per call.
                if (swept is null) swept = SweptArea(a, b, footprint);
                if (o.Touches(swept)) Ink.Strokes.Remove(s);
                continue;
            }
            if (!s.HitTest(clip, shape)) continue;
            // Normal silgi yalnızca dokunulan kısmı siler; nesne silgisi vuruşu bütün atar.
            if (_opt.StrokeErase) Ink.Strokes.Remove(s);
            else
            {
                // GetEraseResult returns the pieces that survive; none means the stroke is gone,
                // otherwise Replace swaps them in with one change event.
                var keep = s.GetEraseResult(clip, shape);
                if (keep.Count == 0) Ink.Strokes.Remove(s);
                else Ink.Strokes.Replace(s, keep);
            }
        }
    }

    /// <summary>Fırça ucunun a->b arasında tuttuğu bütün bölge.</summary>
    private static Geometry SweptArea(Point a, Point b, Size s)
    {
        var g = new GeometryGroup { FillRule = FillRule.Nonzero };
        // Stamps are spaced half the smaller side apart, at least 1: a 20x10 footprint over 25
        // units gives step 5, n=5, and six rectangles from a to b.
        double step = Math.Max(1, Math.Min(s.Width, s.Height) / 2);
        // When a equals b, n is 1 and both rectangles sit on the same point.
        int n = Math.Max(1, (int)Math.Ceiling((b - a).Length / step));
        for (int i = 0; i <= n; i++)
        {
            var p = a + (b - a) * (i / (double)n);
            g.Children.Add(new RectangleGeometry(
                new Rect(p.X - s.Width / 2, p.Y - s.Height / 2, s.Width, s.Height)));
        }
        return g;
    }

    private void BeginMove()
    {
        _moveOriginals = Ink.GetSelectedStrokes();
        // The originals are the live objects the InkCanvas will transform; the clones keep their
        // geometry from before the move.
        _moveCopies = new StrokeCollection(_moveOriginals.Select(s => s.Clone()));
    }

    private void EndMove()
    {
        // Nothing selected means no step.
        if (_moveOriginals is null || _moveOriginals.Count == 0) return;
        // Eklenen = taşınmış vuruşlar, çıkarılan = taşımadan önce alınan kopyalar.
        _undo.Push(new Step(new StrokeCollection(_moveOriginals), _moveCopies!));
        _redo.Clear();
        _moveOriginals = _moveCopies = null;
        Dirty = true;
        HistoryChanged?.Invoke();
    }

    /// <summary>Tam sayfa çizimine izin verilir mi; değilse yalnız görünen parça çizilir.</summary>
    public bool CanRenderFull { get; set; } = true;

    /// <summary>Seçili çizgilerin görünümünü değiştirir (kalınlık/renk/biçim).</summary>
    public void RestyleSelection(StyleChange what, PenOptions o)
    {
        var sel = Ink.GetSelectedStrokes();
        if (sel.Count == 0) return;
        // Aynı türden art arda değişiklik, hemen önceki adım da buysa ona eklenir.
        bool continueLast = _restyleStep is not null && _undo.Count > 0 && _undo.Peek() == _restyleStep
            && _restyleKind == what;
        var fresh = new StrokeCollection();
        BeginBatch(continueLast);
        try
        {
            foreach (var s in sel)
            {
                var rep = Restyle.Apply(s, what, o);
                // A null result means the stroke is unchanged.
                if (rep is null) { fresh.Add(s); continue; }   // değişmedi: seçim aynen kalsın
                Ink.Strokes.Replace(s, new StrokeCollection { rep });
                fresh.Add(rep);
            }
        }
        finally
        {
            var b = _batch;
            EndBatch();
            // The step is only remembered if this batch was actually pushed, so the next restyle
            // can tell whether to extend it.
            _restyleStep = _undo.Count > 0 && _undo.Peek() == b ? b : null;
            _restyleKind = what;
        }
        Ink.Select(fresh);                           // eski vuruşlar artık yok
        UpdateRotateHandle();
    }

    /// <summary>Seçili vuruşu siler (seçim aracındayken Delete tuşu).</summary>
    public void DeleteSelection()
    {
        var sel = Ink.GetSelectedStrokes();
        // Removing the whole collection raises one change event, so deleting a selection is one
        // undo step.
        if (sel.Count > 0) Ink.Strokes.Remove(sel);
    }

    /// <summary>Sayfa + kalem katmanının görünen parçasını tek bir görüntüye çizer.</summary>
    public BitmapSource Render()
    {
        // Only the visible viewport, at least 1x1, is rendered at the screen's DPI scale.
        double w = Math.Max(1, _scroll.ViewportWidth), h = Math.Max(1, _scroll.ViewportHeight);
        var rect = new Rect(_scroll.HorizontalOffset, _scroll.VerticalOffset, w, h);
        var dpi = VisualTreeHelper.GetDpi(this);
        return RenderPart(rect, dpi.DpiScaleX);
    }

    /// <summary>Sayfanın tamamını kalem katmanıyla birlikte tek bir görüntüye çizer.</summary>
    public BitmapSource RenderFull()
    {
        if (!CanRenderFull) return Render();   // izin yoksa yalnız görünen parça
        double w = _content.Width, h = _content.Height;
        // Ölçek hem toplam piksel sayısıyla hem de en uzun kenarla sınırlanır.
        double s = Math.Min(VisualTreeHelper.GetDpi(this).DpiScaleX,
                            Math.Sqrt(60_000_000 / (w * h)));
        // The longest side is capped at 16000 pixels; 0.548 on the example above gives 5480x10955,
        // under both limits.
        s = Math.Min(s, 16000 / Math.Max(w, h));
        // Never below 0.1.
        return RenderPart(new Rect(0, 0, w, h), Math.Max(0.1, s));
    }

    public BitmapSource RenderPart(Rect part, double scale)
    {
        // Pixel size is rounded up and at least 1 in each direction.
        int pw = Math.Max(1, (int)Math.Ceiling(part.Width * scale));
        int ph = Math.Max(1, (int)Math.Ceiling(part.Height * scale));

        // Stamps any open text and hides the eraser cursor, preview, rotate handle and editor;
        // UpdateLayout applies this before drawing.
        CommitText();                       // süren bir metin de dökülmüş olsun
        _overlay.Visibility = Visibility.Collapsed;
        _handles.Visibility = Visibility.Collapsed;
        _content.UpdateLayout();

        // DPI of 96 times the scale makes the bitmap's size in device-independent units equal the
        // requested part.
        var target = new RenderTargetBitmap(pw, ph, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            var dst = new Rect(0, 0, part.Width, part.Height);
            // White underneath, so transparent areas come out white.
            dc.DrawRectangle(Brushes.White, null, dst);
            // The absolute viewbox picks exactly the requested part of the content and stretches
            // it over the target.
            dc.DrawRectangle(new VisualBrush(_content)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = part,
                Stretch = Stretch.Fill,
            }, null, dst);
        }
        target.Render(dv);
        // Frozen, so the returned bitmap is read-only.
        target.Freeze();

        // The overlay and handles are shown again after the capture.
        _overlay.Visibility = Visibility.Visible;
        _handles.Visibility = Visibility.Visible;
        return target;
    }
}
