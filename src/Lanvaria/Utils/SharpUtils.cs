/*
 * Generic helper that exchanges the values of two variables through a temporary.
 */
using Xamarin.Forms;

namespace Lanvaria.Utils
{
	public static class SharpUtils
	{
		public static void Swap<T>(ref T lhs, ref T rhs)
		{
			T temp = lhs;
			lhs = rhs;
			rhs = temp;
		}
	}
}
