namespace App.Avalonia;

internal static class WithExtension
{
	/// <summary>Runs <paramref name="setup"/> on the item and hands the item back, for use inside initializers.</summary>
	public static T With<T>(this T item, Action<T> setup)
	{
		setup(item);
		return item;
	}
}
