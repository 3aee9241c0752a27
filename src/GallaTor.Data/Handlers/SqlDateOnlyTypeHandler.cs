using System.Data;

using Dapper;

namespace GallaTor.Data.Handlers
{
    internal sealed class SqlDateOnlyTypeHandler : SqlMapper.TypeHandler<DateOnly>
    {
        // Car en base ces données sont stockées sous la standard SQLServer 'date'
        public override DateOnly Parse(object value)
        {
            // Expects the provider to return the column as DateTime. Any time part is dropped.
            return DateOnly.FromDateTime((DateTime)value);
        }

        public override void SetValue(IDbDataParameter parameter, DateOnly value)
        {
            parameter.DbType = DbType.Date;
            parameter.Value = value;
        }
    }
}
