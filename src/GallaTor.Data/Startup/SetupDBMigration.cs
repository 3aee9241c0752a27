/*
 * Startup extension that finds each concrete BaseDapperUpdater type in assemblies beside the
 * calling assembly, registers it in one DBMigrationStore and adds that store to the container as
 * the IDbMigrationStore singleton. Registering an updater instantiates it once to read its
 * database and versions, so an updater that cannot be built this way, or two updaters for one
 * database starting at the same version, make startup throw. Counts per assembly and in total
 * serve only the log output.
 */
using System.Reflection;

using GallaTor.Extensions;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data.Startup
{
    public static class SetupDBMigration
    {
        public static IServiceCollection RegisterDBMigration(this IServiceCollection services, ILoggerFactory loggerFactory, params string[] assemblyNameFilters)
        {
            // No filters means all names, through the "*.*" pattern.
            if (assemblyNameFilters.Length == 0)
            {
                assemblyNameFilters = ["*.*"];
            }

            ILogger logger = loggerFactory.CreateLogger(nameof(RegisterDBMigration));

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("DBMigration => Recherche des BaseDapperUpdater dans les assembly nommés '{AssemblyNameFilter}'", string.Join(",", assemblyNameFilters));
            }

            // Assembly.GetCallingAssembly resolves to the assembly that called this method, so the
            // search directory follows the caller rather than this library.
            IEnumerable<Assembly> sameAssemblies = Assembly.GetCallingAssembly().GetSameDirectoryAssemblies(assemblyNameFilters);
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("DBMigration => {Count} assembly trouvés", sameAssemblies.Count());
            }

            // When no assembly matches, the method returns before registering any
            // IDbMigrationStore, so resolving that service later fails unless something else
            // registers it.
            if (!sameAssemblies.Any())
            {
                return services;
            }

            DBMigrationStore dbMigrationStore = new DBMigrationStore();

            int registered = 0;
            foreach (Assembly assembly in sameAssemblies)
            {
                // Reset per assembly to choose between the none-found and the count log message.
                int byAssembly = 0;
                string assemblyname = assembly.GetCompactName(true);

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("DBMigration => Recherche de BaseDapperUpdater au niveau de l'assembly '{AssName}'", assemblyname);
                }

                var implementDapperUpdater = assembly.DiscoverClasses<BaseDapperUpdater>();
                if (implementDapperUpdater.Any())
                {
                    foreach (var updaterType in implementDapperUpdater)
                    {
                        // Abstract types are skipped because RegisterUpdater must create an
                        // instance of each type.
                        if (!updaterType.IsAbstract)
                        {
                            if (logger.IsEnabled(LogLevel.Trace))
                            {
                                logger.LogTrace("DBMigration => Found '{Updater}' implementing 'BaseDapperUpdater' in assembly '{AssName}' (Namespace : {Namespace})",
                                    updaterType.Name,
                                    assemblyname,
                                    updaterType.Namespace);

                            }
                            byAssembly++;
                            dbMigrationStore.RegisterUpdater(updaterType);
                        }
                    }
                }

                if (byAssembly == 0)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("DBMigration => Aucune implémentation de type 'BaseDapperUpdater' n'a été trouvée dans l'assembly '{AssName}'", assemblyname);
                    }
                }
                else
                {
                    registered += byAssembly;
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("DBMigration => {NbRegistred} implémentation de type 'BaseDapperUpdater' enregistrées : Assembly '{AssName}'", byAssembly, assemblyname);
                    }
                }
            }

            // Zero updaters only logs a warning; the empty store is still registered, so
            // GetRequiredVersion returns VersionDb.None for every database.
            if (registered == 0)
            {
                logger.LogWarning("DBMigration => Aucune implémentation de type 'BaseDapperUpdater' n'a été enregistrée.");
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("DBMigration => {NbRegistred} implémentation de type 'BaseDapperUpdater' ont été ajoutés à l'injection de dépendance.", registered);
                }
            }

            // Registered as an existing instance, so each resolution gets this one store.
            services.AddSingleton<IDbMigrationStore>(dbMigrationStore);

            return services;
        }
    }
}
