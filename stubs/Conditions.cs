/*
 * Stand-in for the Conditions guard library, which is not served: Requires() and IsOfType, where an
 * open generic type counts for every type made from it.
 */
using System;

namespace Conditions;

public static class Condition
{
	public static ConditionValidator<T> Requires<T>(this T value) => new(value);
}

public class ConditionValidator<T>(T value)
{
	public ConditionValidator<T> IsOfType(Type type)
	{
		var valueType = value?.GetType();
		if (valueType == null || !type.IsAssignableFrom(valueType)
			&& !(valueType.IsGenericType && valueType.GetGenericTypeDefinition() == type))
			throw new ArgumentException($"value should be of type {type}.", nameof(value));
		return this;
	}
}
