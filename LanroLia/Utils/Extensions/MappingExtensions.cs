/*
 * Adds an AutoMapper shorthand that marks a destination member, selected by a member expression,
 * as ignored and returns the map so calls can be chained.
 */
using System.Linq.Expressions;
using AutoMapper;

namespace LanroLia.Utils.Extensions
{
    public static class MappingExtensions
    {
        /// <summary>Leaves a destination member unmapped.</summary>
        public static IMappingExpression<TSource, TDestination> IgnoreMember<TSource, TDestination, TMember>(
            this IMappingExpression<TSource, TDestination> map, Expression<Func<TDestination, TMember>> member)
        {
            return map.ForMember(member, options => options.Ignore());
        }
    }
}
