/*
 * Installs Dapper's handlers for DateOnly and TimeOnly, removing each type's default mapping first
 * so the handler applies. The service collection is untouched and returned only for chaining.
 */
using System;

using GallaTor.Data.Handlers;

using Dapper;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data.Startup
{
    public static class SetupDapperPackage
    {
        public static IServiceCollection SetupDapper(this IServiceCollection services, ILoggerFactory loggerFactory)
        {
            ILogger logger = loggerFactory.CreateLogger(nameof(SetupDapper));

            logger.LogInformation("SetupDapper => SqlMapper : Add <DateOnly> TypeHandler");
            SqlMapper.RemoveTypeMap(typeof(DateOnly));
            // SqlMapper state is static, so these handlers apply process-wide, not just to this
            // container.
            SqlMapper.AddTypeHandler(new SqlDateOnlyTypeHandler());

            logger.LogInformation("SetupDapper => SqlMapper : Add <TimeOnly> TypeHandler");
            SqlMapper.RemoveTypeMap(typeof(TimeOnly));
            SqlMapper.AddTypeHandler(new SqlTimeOnlyTypeHandler());

            return services;
        }
    }
}
