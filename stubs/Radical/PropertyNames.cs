// Stand-in helper for the Radical framework: reads a property name out of a property expression.
using System.Linq.Expressions;

namespace Topics.Radical
{
    internal static class PropertyNames
    {
        /// <summary>
        /// Gives "Name" for () => this.Name, v => v.Name and their boxed forms.
        /// </summary>
        public static string Of(LambdaExpression property)
        {
            var body = property.Body;
            var unary = body as UnaryExpression;
            if (unary != null)
            {
                body = unary.Operand;
            }

            return ((MemberExpression)body).Member.Name;
        }
    }
}
