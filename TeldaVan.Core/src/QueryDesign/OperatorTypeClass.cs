/*
 * Groups operators by operand shape: unary, binary, ternary, text, list.
 */
using System.Collections.Generic;

namespace TeldaVan.Core.QueryDesign
{
	public enum OperatorTypeClass
	{
		Unary,
		Binary,
		Ternary,
		Text,
		List
	}
}
