/*
 * Picks one character from a fixed table by a line shape and by whether its horizontal and
 * vertical strokes are single or double.
 */
using System;

public class ANSI
{
    public enum LineShape
    {
        Horiz,
        Vert,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        TopT,
        BottomT,
        LeftT,
        RightT,
        Cross
    }

    public enum LineType
    {
        Single,
        Double
    }

    public static char GetLineChar(LineShape shape, LineType horizType, LineType vertType)
    {
        char[][] lineChars =
        {
            new[]{'Ä', '³', 'Ú', '¿', 'À', 'Ù', 'Â', 'Á', 'Ã', '´', 'Å'},
            new[]{'Ä', 'º', 'Ö', '·', 'Ó', '½', 'Ò', 'Ð', 'Ç', '¶', '×'},
            new[]{'Í', '³', 'Õ', '¸', 'Ô', '¾', 'Ñ', 'Ï', 'Æ', 'µ', 'Ø'},
            new[]{'Í', 'º', 'É', '»', 'È', '¼', 'Ë', 'Ê', 'Ì', '¹', 'Î'}
        };

        // The row is horizType*2+vertType, so Double horizontal with Single vertical gives row 2;
        // the column is the shape's enum position, so TopLeft is column 2.
        return lineChars[(int)horizType*2+(int)vertType][(int)shape];
    }
}
