/*
 * Sets the DateTimeKind of DateTime and nullable DateTime properties on entities that Entity
 * Framework materializes, taking the kind from each property's DateTimeKindAttribute. FixUtcDates
 * fits an ObjectMaterialized handler, and each entity type's attributed properties are found by
 * reflection once and cached in a static dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Reflection;
using QuasaRo.Core.Lib.Data;

namespace QuasaRo.Core.DataAccess
{
    internal class DateTimeRule
    {
        /// <summary>
        /// Keyed by runtime entity type; under contention GetOrAdd may run GetRules twice for one
        /// type, but only one list is kept.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, IList<DateTimeRule>> DateRulesDictionary = new ConcurrentDictionary<Type, IList<DateTimeRule>>();

        /// <summary>
        /// Shared by every type without attributed properties.
        /// </summary>
        private static readonly IList<DateTimeRule> EmptyPropsList = new List<DateTimeRule>(0);

        public PropertyInfo PropertyInfo { get; set; }

        public DateTimeKind Kind { get; set; }

        internal static void FixUtcDates(object sender, ObjectMaterializedEventArgs e)
        {
            var entity = e.Entity;
            if (entity == null)
                return;

            var type = entity.GetType();

            foreach (var rule in DateRulesDictionary.GetOrAdd(type, GetRules))
            {
                // Both branches yield DateTime?, so only a null nullable property is skipped.
                var value = (rule.PropertyInfo.PropertyType == typeof(DateTime?))
                    ? (DateTime?) rule.PropertyInfo.GetValue(entity)
                    : (DateTime) rule.PropertyInfo.GetValue(entity);
                if (value != null)
                    rule.PropertyInfo.SetValue(entity, DateTime.SpecifyKind(value.Value, rule.Kind));
            }
        }

        private static IList<DateTimeRule> GetRules(Type type)
        {
            var list = new List<DateTimeRule>();

            foreach (var prop in type.GetProperties())
            {
                var pType = prop.PropertyType;

                if ((pType != typeof(DateTime)) && (pType != typeof(DateTime?)))
                    continue;

                var atr = prop.GetCustomAttribute<DateTimeKindAttribute>();
                if (atr == null)
                    continue;

                list.Add(new DateTimeRule
                {
                    PropertyInfo = prop,
                    Kind = atr.Kind
                });
            }

            if (list.Count == 0)
                return EmptyPropsList;

            list.TrimExcess();

            return list;
        }
    }
}
