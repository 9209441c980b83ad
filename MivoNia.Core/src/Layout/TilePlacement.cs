namespace MivoNia.Core.Layout;

/**<summary>Размещение плитки сеткой: целые столбец/строка, ширина, высота (в ячейках).</summary>*/
public readonly record struct TilePlacement(int Column, int Row, int Width, int Height)
{
    /// <summary>
    /// Right and Bottom are exclusive. Column 2, width 3 covers columns 2–4 and gives Right 5, so
    /// tiles that only touch do not overlap.
    /// </summary>
    public int Right => Column + Width;
    public int Bottom => Row + Height;

    /**<summary>Пересекаются ли плитки.</summary>*/
    public bool Overlaps(TilePlacement other)
        => Column < other.Right && other.Column < Right && Row < other.Bottom && other.Row < Bottom;

    public override string ToString() => $"{Column},{Row} {Width}×{Height}";
}
