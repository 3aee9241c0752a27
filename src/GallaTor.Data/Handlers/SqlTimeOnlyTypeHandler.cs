/*
 * Dapper handler that reads TimeOnly from either a DateTime, keeping its time of day, or a
 * TimeSpan, and writes TimeOnly parameters typed as DbType.Time.
 */
using System.Data;

using Dapper;

namespace GallaTor.Data.Handlers
{
    internal sealed class SqlTimeOnlyTypeHandler : SqlMapper.TypeHandler<TimeOnly>
    {
        // Car en base ces données sont stockées sous la standard SQLServer 'time'
        public override TimeOnly Parse(object value)
        {
            if (value.GetType() == typeof(DateTime))
            {
                return TimeOnly.FromDateTime((DateTime)value);
            }

            if (value.GetType() == typeof(TimeSpan))
            {
                return TimeOnly.FromTimeSpan((TimeSpan)value);
            }

            // Any other runtime type yields default, which is midnight, instead of an error.
            return default;
        }

        public override void SetValue(IDbDataParameter parameter, TimeOnly value)
        {
            parameter.DbType = DbType.Time;
            parameter.Value = value;
        }
    }
}
