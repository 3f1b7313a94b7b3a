/*
 * Maps each query operator to an operator class (Binary, Unary, Ternary, Text or List), and the
 * predicates below answer which operand inputs an operator needs by testing that class. Every
 * predicate calls GetClass, so changing one mapping changes all of them together.
 */
namespace TeldaVan.Core.QueryDesign
{
    public static class OperatorTypeExtension
    {
        /// <summary>
        /// Any operator value not named in the switch falls through to Unary. Because Unary
        /// satisfies none of the predicates below, such an operator reports that it needs no
        /// operand.
        /// </summary>
        public static OperatorTypeClass GetClass(this OperatorType op)
        {
            switch (op)
            {
                case OperatorType.Equal: return OperatorTypeClass.Binary;
                case OperatorType.NotEqual: return OperatorTypeClass.Binary;
                case OperatorType.Greater: return OperatorTypeClass.Binary;
                case OperatorType.GreaterOrEqual: return OperatorTypeClass.Binary;
                case OperatorType.Less: return OperatorTypeClass.Binary;
                case OperatorType.LessOrEqual: return OperatorTypeClass.Binary;
                case OperatorType.Like: return OperatorTypeClass.Binary;
                case OperatorType.NotLike: return OperatorTypeClass.Binary;
                case OperatorType.In: return OperatorTypeClass.Binary;
                case OperatorType.NotIn: return OperatorTypeClass.Binary;
                case OperatorType.IsNull: return OperatorTypeClass.Unary;
                case OperatorType.IsNotNull: return OperatorTypeClass.Unary;
                case OperatorType.Between: return OperatorTypeClass.Ternary;
                case OperatorType.NotBetween: return OperatorTypeClass.Ternary;
                case OperatorType.Constains: return OperatorTypeClass.Text;
                case OperatorType.DoesNotContain: return OperatorTypeClass.Text;
                case OperatorType.IsOneOf: return OperatorTypeClass.List;
                case OperatorType.IsNotOneOf: return OperatorTypeClass.List;
                case OperatorType.ContainsOneOf: return OperatorTypeClass.List;
                case OperatorType.DoesNotContainOneOf: return OperatorTypeClass.List;
            }

            // Reached only for operators missing from the switch above.
            return OperatorTypeClass.Unary;
        }

        /// <summary>
        /// True for the Binary, Ternary and Text classes. For example, Constains maps to Text and
        /// gives true, while IsNull maps to Unary and gives false.
        /// </summary>
        public static bool IsRight1(this OperatorType op)
        {
            var cl = GetClass(op);

            return cl == OperatorTypeClass.Binary || cl == OperatorTypeClass.Ternary || cl == OperatorTypeClass.Text;
        }
        
        /// <summary>
        /// Same as IsRight1 except that Text is left out. So Like gives true here but Constains
        /// gives false.
        /// </summary>
        public static bool IsRight1DropDown(this OperatorType op)
        {
            var cl = GetClass(op);

            return cl == OperatorTypeClass.Binary || cl == OperatorTypeClass.Ternary;
        }


        /// <summary>
        /// True only for the Ternary class, which holds Between and NotBetween, the operators that
        /// take a second operand.
        /// </summary>
        public static bool IsRight2(this OperatorType op)
        {
            var cl = GetClass(op);

            return cl == OperatorTypeClass.Ternary;
        }
        /// <summary>
        /// True for the four List-class operators, such as IsOneOf and DoesNotContainOneOf.
        /// </summary>
        public static bool IsList(this OperatorType op)
        {
            var cl = GetClass(op);

            return cl == OperatorTypeClass.List;
        }


    }
}
