/*
 * Decorates a page loader so index 0 maps to the inner loader's index offset. With 100 inner items
 * and offset 30, the count is 70 and Load(0, 10) reads inner items 30 to 39; counts below zero are
 * clamped to 0.
 */
using System;
using System.Collections.Generic;
using Lantenix.Common.Utilities;

namespace Lantenix.Common.RavenDb;

public class SkippingPageLoader<T>(IPageLoader<T> toDecorate, int offset) : IPageLoader<T>
{
	public int GetMaxItemCount() => Math.Max(0, toDecorate.GetMaxItemCount() - offset);

	public IReadOnlyList<T> Load(int startIndex, int maxItems) => toDecorate.Load(startIndex + offset, maxItems);
}
