/*
 * Stand-in for Lantenix.Common.ExtensionMethods, the maker's library, which is not served: the
 * null branch and the ForEach that the library calls.
 */
using System;
using System.Collections.Generic;

namespace Lantenix.Common.ExtensionMethods;

public static class ObjectExtensions
{
	/// <summary>
	/// Else gives ifNull's result where the value is null, else its own function applied to the value.
	/// </summary>
	public static IfNull<T, TResult> IfNullReturn<T, TResult>(this T value, Func<TResult> ifNull) => new(value, ifNull);

	public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
	{
		foreach (var item in items)
			action(item);
	}
}

public class IfNull<T, TResult>(T value, Func<TResult> ifNull)
{
	public TResult Else(Func<T, TResult> ifNotNull) => value == null ? ifNull() : ifNotNull(value);
}
