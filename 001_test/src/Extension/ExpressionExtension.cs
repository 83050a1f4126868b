/*
 * Turns a single comparison lambda such as x => x.ID > 5 into the parts a SQL WHERE clause needs.
 * GetBinaryExpressionInfo casts the lambda's body to a BinaryExpression, then LeftName gives the
 * compared member's name, Operator gives its SQL symbol and GetRightValue evaluates the value
 * side. A body of any other shape fails only when one of these parts is read.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace test.Extension
{
    /// <summary>
    /// A comparison of a member with a value, such as x => x.ID > 5.
    /// </summary>
    public class BinaryExpressionInfo
    {
        /// <summary>
        /// Only these six comparisons map; AndAlso, OrElse and every other node type make Operator
        /// throw.
        /// </summary>
        static readonly Dictionary<ExpressionType, string> operators = new Dictionary<ExpressionType, string>
        {
            { ExpressionType.Equal, "=" }, { ExpressionType.GreaterThan, ">" }, { ExpressionType.GreaterThanOrEqual, ">=" },
            { ExpressionType.LessThan, "<" }, { ExpressionType.LessThanOrEqual, "<=" }, { ExpressionType.NotEqual, "!=" }
        };

        public BinaryExpression Body { get; set; }

        public string LeftName
        {
            get
            {
                // A Convert node wraps the member when the operand types differ, e.g. x => x.Qty >
                // 5L with an int Qty; unwrapping it reaches the member beneath. A left side that
                // is not a member, such as a method call, throws InvalidCastException.
                var left = Body.Left is UnaryExpression unary ? unary.Operand : Body.Left;
                return ((MemberExpression)left).Member.Name;
            }
        }

        /// <summary>
        /// The comparison in SQL: =, >, >=, <, <= or !=.
        /// </summary>
        public string Operator
        {
            get
            {
                string sqlOperator;
                if (!operators.TryGetValue(Body.NodeType, out sqlOperator)) throw new NotSupportedException("Unsupported expression type: " + Body.NodeType);
                return sqlOperator;
            }
        }

        /// <summary>
        /// The right side's value: a constant or a captured variable.
        /// </summary>
        public object GetRightValue()
        {
            // Compiling the right side as a parameterless lambda evaluates a constant, a captured
            // variable or arithmetic on them; a right side that uses the lambda's own parameter
            // fails to compile, because that parameter is unbound here.
            return Expression.Lambda(Body.Right).Compile().DynamicInvoke();
        }
    }

    public static class ExpressionExtension
    {
        public static BinaryExpressionInfo GetBinaryExpressionInfo<T>(this Expression<Func<T, bool>> expression)
        {
            // A body that is not binary, such as x => x.Active or x => !x.Active, throws
            // InvalidCastException here.
            return new BinaryExpressionInfo { Body = (BinaryExpression)expression.Body };
        }

        public static string JoinString(this IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }
    }
}
