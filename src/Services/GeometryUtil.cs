/*
 * Stateless rectangle math: turning two corners into a rectangle, edge-based resizing with minimum
 * sizes, edge snapping, row flow layout and pulling a rectangle back onto a screen area.
 */
namespace BBoundry.Services;

public static class GeometryUtil
{
    public static (int X, int Y, int W, int H) NormalizeRect(int ax, int ay, int bx, int by)
    {
        // Corners may come in any order; for example, (50,80) and (10,20) give x 10, y 20, w 40, h
        // 60.
        int x = Math.Min(ax, bx);
        int y = Math.Min(ay, by);
        int w = Math.Abs(ax - bx);
        int h = Math.Abs(ay - by);
        return (x, y, w, h);
    }

    // 방향(L/R/T/B)에 따른 크기 조절 계산.
    public static (double Left, double Top, double W, double H) ResizeRect(
        string dir, double left, double top, double w, double h,
        double dx, double dy, double minW, double minH)
    {
        double newLeft = left, newTop = top, newW = w, newH = h;
        // dir may hold several letters, such as "BR" for a corner. Left and top edges move the
        // origin and shrink by the same amount, so the opposite edge stays fixed.
        if (dir.Contains('R'))
        {
            newW = w + dx;
        }
        if (dir.Contains('B'))
        {
            newH = h + dy;
        }
        if (dir.Contains('L'))
        {
            newW = w - dx;
            newLeft = left + dx;
        }
        if (dir.Contains('T'))
        {
            newH = h - dy;
            newTop = top + dy;
        }
        // When the minimum applies to a left-edge drag, the right edge stays pinned. For example,
        // left 100, w 200, dx 80 and minW 160 give width 120, which is too small, so newLeft
        // becomes 100 + 40 = 140 with width 160, and the right edge stays at 300.
        if (newW < minW)
        {
            if (dir.Contains('L'))
            {
                newLeft = left + (w - minW);
            }
            newW = minW;
        }
        if (newH < minH)
        {
            if (dir.Contains('T'))
            {
                newTop = top + (h - minH);
            }
            newH = minH;
        }
        return (newLeft, newTop, newW, newH);
    }

    // 이동 중인 사각형(start, size)이 기준선(lines)에 가까우면 스냅.
    public static double SnapAxis(double start, double size, IReadOnlyList<double> lines, double threshold)
    {
        double best = start;
        double bestDist = threshold;
        foreach (double line in lines)
        {
            double d1 = Math.Abs(start - line);
            if (d1 <= bestDist)
            {
                bestDist = d1;
                best = line;
            }
            double d2 = Math.Abs(start + size - line);
            if (d2 <= bestDist)
            {
                bestDist = d2;
                best = line - size;
            }
        }
        return best;
    }

    // 일렬 배치: 작업영역의 왼쪽→오른쪽으로 놓고 가로폭을 넘으면 다음 줄.
    public static List<(double L, double T)> FlowLayout(
        IReadOnlyList<(double W, double H)> sizes, double left, double top, double right, double margin)
    {
        var result = new List<(double L, double T)>();
        double x = left + margin;
        double y = top + margin;
        double lineH = 0;
        foreach (var (w, h) in sizes)
        {
            // Wraps when the item would cross right minus margin, but never at the start of a row,
            // so an item wider than the area gets a row to itself. For example, left 0, right 500,
            // margin 12 and widths 300 and 300 put the first at 12, and the second wraps because
            // 324 + 300 > 488.
            if (x + w > right - margin && x > left + margin)
            {
                x = left + margin;
                y += lineH + margin;
                lineH = 0;
            }
            result.Add((x, y));
            x += w + margin;
            lineH = Math.Max(lineH, h);
        }
        return result;
    }

    // 완전히 화면 밖이거나 너무 조금만 보이면 잡을 수 있는 곳으로 되돌림.
    public static (double Left, double Top) EnsureOnScreen(
        double left, double top, double w, double h,
        double sl, double st, double sw, double sh, double minVisible = 80)
    {
        double sr = sl + sw;
        double sb = st + sh;
        // ox and oy are the visible overlaps, which are negative when the rectangle is wholly off
        // screen. The threshold is capped at the rectangle's size, so a 60-wide window must be
        // fully visible horizontally when minVisible is 80.
        double ox = Math.Min(left + w, sr) - Math.Max(left, sl);
        double oy = Math.Min(top + h, sb) - Math.Max(top, st);
        if (ox >= Math.Min(minVisible, w) && oy >= Math.Min(minVisible, h))
        {
            return (left, top);
        }
        // Clamps the rectangle inside the screen area; a rectangle larger than the area is aligned
        // to its left or top edge instead.
        double newLeft = Math.Max(sl, Math.Min(left, sr - w));
        double newTop = Math.Max(st, Math.Min(top, sb - h));
        if (w > sw)
        {
            newLeft = sl;
        }
        if (h > sh)
        {
            newTop = st;
        }
        return (newLeft, newTop);
    }
}
