/*
 * Extension helpers give PInvoke POINT a tuple form, squared distance, field-wise equality and
 * component-wise addition and subtraction.
 */
using PInvoke;

namespace DortaRa.WGApp;

public static class POINT_Ext
{
	public static (int,int) XY( this POINT a )
		=> (a.x, a.y);
	/// <summary>
	/// Squared distance skips the square root, e.g. (0,0) to (3,4) gives 25; compare it with a
	/// squared radius.
	/// </summary>
	public static double DistanceSquared(this POINT a, POINT b)
	{
		var dx = a.x - b.x;
		var dy = a.y - b.y;

		return dx *dx + dy*dy;
	}
	public static double DistanceSquared(this POINT a, int x, int y)
	{
		var dx = a.x - x;
		var dy = a.y - y;

		return dx *dx + dy*dy;
	}

	public static bool Eq( this POINT a, POINT b ) => a.x == b.x && a.y == b.y;
	public static bool Neq( this POINT a, POINT b ) => a.x != b.x || a.y != b.y;
	public static POINT Subtract( this POINT a, POINT b ) => new POINT(){ x = a.x - b.x, y = a.y - b.y };
	public static POINT Add( this POINT a, POINT b ) => new POINT(){ x = a.x + b.x, y = a.y + b.y };
}
