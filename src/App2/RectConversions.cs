/*
 * Extension methods convert between the PInvoke RECT, kept as four edges, and System.Drawing
 * rectangles, sizes and points, with width and height always taken as right minus left and bottom
 * minus top.
 */
using PInvoke;
using System;
using System.Runtime.CompilerServices;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;

namespace App2;

static class RectConversions
{
	//truncating
	public static RECT ToRectTruncated( this System.Drawing.RectangleF p ) => new RECT(){ left = (int)p.Left, right = (int)p.Right, top = (int)p.Top, bottom = (int)p.Bottom };
	//lossy, ceiling
	public static RECT ToRectCeiling( this System.Drawing.RectangleF p ) => new RECT(){ left = (int)p.Left, right = (int)MathF.Ceiling(p.Right), top = (int)p.Top, bottom = (int)MathF.Ceiling(p.Bottom) };

	//height
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static int Height( this RECT p ) => p.bottom - p.top;
	//width
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static int Width( this RECT p ) => p.right - p.left;

	public static RECT ToRect( this System.Drawing.Rectangle p ) => new RECT(){ left = p.Left, top = p.Top, bottom = p.Bottom, right = p.Right };
	/// <summary>
	/// Size comes from edge differences, e.g. left 10 and right 30 give width 20.
	/// </summary>
	public static Size ToSize( this RECT p ) => new Size(p.right - p.left, p.bottom - p.top);
	public static Point TopLeft( this RECT p ) => new Point(p.left, p.top);
	public static bool IsSameAs( this RECT p, RECT q ) => p.left == q.left && p.top == q.top && p.right == q.right && p.bottom == q.bottom;

	/// <summary>
	/// FromLTRB rebuilds width and height from the edges, so it reverses ToRect.
	/// </summary>
	public static System.Drawing.Rectangle ToRectangle( this RECT p ) => System.Drawing.Rectangle.FromLTRB(p.left, p.top, p.right, p.bottom);

	/// <summary>
	/// Each axis is clamped inclusively to Left..Right and Top..Bottom, e.g. X 150 in a rectangle
	/// at 0 with width 100 becomes 100; negative width or height makes Math.Clamp throw.
	/// </summary>
	public static Point ClampToRectangle(this System.Drawing.Rectangle p, Point q) => new Point(Math.Clamp(q.X, p.Left, p.Right), Math.Clamp(q.Y, p.Top, p.Bottom));
}
