using System;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace ValheimBuildGrid
{
    /// <summary>
    /// Compiled getters for the game's private fields, built once instead of reflecting on every frame.
    /// </summary>
    public static class FastReflection
    {
        /// <summary>
        /// Returns a getter for an instance field of TInstance (private ones included),
        /// or null where the type has no such field of type TField.
        /// </summary>
        public static Func<TInstance, TField> CreateGetter<TInstance, TField>(string fieldName)
        {
            FieldInfo field = AccessTools.Field(typeof(TInstance), fieldName);
            if (field == null || field.IsStatic || !typeof(TField).IsAssignableFrom(field.FieldType))
            {
                return null;
            }

            ParameterExpression instance = Expression.Parameter(typeof(TInstance), "instance");
            Expression body = Expression.Convert(Expression.Field(instance, field), typeof(TField));
            return Expression.Lambda<Func<TInstance, TField>>(body, instance).Compile();
        }
    }
}
