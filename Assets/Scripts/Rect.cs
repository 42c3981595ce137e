using Newtonsoft.Json;

/// <summary>
/// Describes the coordinates of a RECT.
/// </summary>
[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
public struct Rect
{
    /// <summary>
    /// Gets X.
    /// </summary>
    [JsonProperty]
    public int? X { get; private set; }

    /// <summary>
    /// Gets Y.
    /// </summary>
    [JsonProperty]
    public int? Y { get; private set; }

    /// <summary>
    /// Gets COLS.
    /// </summary>
    [JsonProperty]
    public int? Cols { get; private set; }

    /// <summary>
    /// Gets ROWS.
    /// </summary>
    [JsonProperty]
    public int? Rows { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Rect" /> struct.
    /// </summary>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <param name="cols">The cols.</param>
    /// <param name="rows">The rows.</param>
    [JsonConstructor]
    public Rect(int? x, int? y, int? cols, int? rows)
    {
        X = x;
        Y = y;
        Cols = cols;
        Rows = rows;
    }

    /// <summary>
    /// Copies an instance of this class.
    /// </summary>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <param name="cols">The cols.</param>
    /// <param name="rows">The rows.</param>
    /// <returns></returns>
    public Rect Copy(int? x = null, int? y = null, int? cols = null, int? rows = null)
    {
        // A null argument means "keep this rect's value", so Copy can never set a field back to
        // null; use the constructor for that.
        if (x == null) x = X;
        if (y == null) y = Y;
        if (cols == null) cols = Cols;
        if (rows == null) rows = Rows;

        return new Rect(x, y, cols, rows);
    }

    /// <summary>
    /// Returns if an object is equal to this Rect.
    /// </summary>
    /// <param name="obj">The object.</param>
    /// <returns>If the object's properties are equal.</returns>
    public override bool Equals(object obj)
    {
        if (obj == null || obj.GetType() != typeof(Rect))
        {
            return false;
        }

        Rect rect = (Rect) obj;

        // Nullable comparisons are lifted: two null fields count as equal, while null against any
        // number counts as unequal.
        return (X == rect.X && Y == rect.Y && Cols == rect.Cols && Rows == rect.Rows);
    }

    /// <summary>
    /// Gets the hash code.
    /// </summary>
    /// <returns>A hash code for this type.</returns>
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    /// <summary>
    /// Returns if a rect overlaps this one.
    /// </summary>
    /// <param name="rect">The rect.</param>
    /// <returns>If the rects overlap.</returns>
    public bool Overlaps(Rect rect)
    {
        // Cells are inclusive: X=2 with Cols=3 covers columns 2..4, so a rect starting at column 5
        // does not overlap. If any field involved is null, every comparison is false, no check
        // returns early, and the result is true.
        if (rect.X > X + Cols - 1) return false;
        if (rect.X + rect.Cols - 1 < X) return false;
        if (rect.Y > Y + Rows - 1) return false;
        if (rect.Y + rect.Rows - 1 < Y) return false;

        return true;
    }
}
