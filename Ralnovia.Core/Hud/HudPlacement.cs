/*
 * Computes the caption window size and its top-left origin in the same logical coordinates as the
 * work area passed in. Origin picks a spot by position mode, then clamps it so the window stays
 * inside that area.
 */
namespace Ralnovia.Core.Hud;

/// <summary>자막창 위치 계산.</summary>
public static class HudPlacement
{
    /// <summary>바닥 기본 여백. 크기·위치와 같은 논리 좌표계다.</summary>
    public const double BottomMargin = 96;
    /// <summary>상단 고정 모드의 상단 여백.</summary>
    public const double TopMargin = 24;
    /// <summary>마우스 아래 모드에서 도달점과 자막창의 간격.</summary>
    public const double PointerGap = 18;
    /// <summary>자막창 크기를 읽기 좋게 제한한다.</summary>
    public static (double Width, double Height) Size(HudLook look, double areaWidth, double areaHeight)
    {
        var scale = look.Scale;
        if (look.HasBox)
        {
            // The lower bound wins when the area is narrower than 240×scale; height limits are not
            // scaled.
            var width = Math.Clamp(look.Width, 240 * scale, Math.Max(240 * scale, Math.Min(1200, areaWidth)));
            var height = Math.Clamp(look.Height, 56, Math.Max(56, Math.Min(500, areaHeight)));
            return (width, height);
        }
        // Starts from 560×scale, shrinks to leave an 80 margin but not below 240×scale, then never
        // exceeds the area; scale 1 with area 500 gives min(560, max(240, 420)) = 420.
        var autoWidth = Math.Min(Math.Min(Math.Round(560 * scale), Math.Max(Math.Round(240 * scale), areaWidth - 80)), areaWidth);
        return (autoWidth, Math.Round(86 * scale));
    }
    public static (double X, double Y) Origin(HudLook look, double left, double top, double width, double height, double hudWidth, double hudHeight, double pointerX, double pointerY)
    {
        double x, y;
        switch (look.Position)
        {
            case HudLook.PositionTop:
                x = left + (width - hudWidth) / 2; y = top + TopMargin; break;
            case HudLook.PositionPointer:
            {
                var gap = Math.Round(PointerGap * look.Scale);
                x = pointerX - hudWidth / 2;
                var below = pointerY + gap;
                var above = pointerY - gap - hudHeight;
                // Goes below the pointer if it fits, otherwise above if it fits, otherwise on the
                // side with more room, leaving the final clamp to fix overlap.
                y = below + hudHeight <= top + height ? below : above >= top ? above : (top + height - pointerY >= pointerY - top ? below : above);
                break;
            }
            // Custom mode without a stored point falls through to the bottom-centred default.
            case HudLook.PositionCustom when look.HasCustomPoint:
                x = look.CustomX; y = look.CustomY; break;
            default:
                x = left + (width - hudWidth) / 2; y = top + height - hudHeight - BottomMargin; break;
        }
        // Max keeps the upper bound at or above left, so a window wider than the area is pinned to
        // the left edge.
        x = Math.Clamp(x, left, Math.Max(left, left + width - hudWidth));
        y = Math.Clamp(y, top, Math.Max(top, top + height - hudHeight));
        return (Math.Round(x), Math.Round(y));
    }
}
