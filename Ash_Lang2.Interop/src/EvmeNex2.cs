// Stand-in for EvmeNex2.Interop, a renamed copy of Ash_Lang2.Interop: its Lang reads the same texts.
namespace EvmeNex2.Interop
{
	public static class Lang
	{
		public static string _(string key, string def)
		{
			return Ash_Lang2.Interop.Lang._(key, def);
		}
	}
}
