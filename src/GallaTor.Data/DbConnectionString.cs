/*
 * Abstract base for database connection strings: subclasses store the parts through the protected
 * setters and produce the text in InternalGetConnectionString. The public getters only choose the
 * secured flag, false for use and true for logging, and the wrapped IDbSettings is exposed
 * internally so DBStore can hand it to the settings store.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;

namespace GallaTor.Data
{
    public abstract class DbConnectionString : IDbConnectionString
    {
        /// <summary>
        /// Set once in the constructor and never reassigned in this class.
        /// </summary>
        IDbSettings _dbSettings;

        /// <summary>
        /// Crée la chaine de connexion Ole ou ODBC en fonction des parameters inclus dans l'objet
        /// </summary>
        /// <param name="secured">indique si le mot de passe doit être obfusquée</param>
        /// <returns></returns>
        protected abstract string InternalGetConnectionString(bool secured);

        protected DbConnectionString(IDbSettings dbSettings)
        {
            _dbSettings = dbSettings;
        }

        /// <summary>
        /// Read by DBStore when a database is registered, to store its settings.
        /// </summary>
        internal IDbSettings DbSettings => _dbSettings;

        protected internal string? DatabaseName { get; private set; }
        protected internal string? DBServerName { get; private set; }
        /// <summary>
        /// Stays 0 until SetDBServerPort is called.
        /// </summary>
        protected internal int DBServerPort { get; private set; }
        protected internal string? DBUser { get; private set; }
        protected internal string? DBPassword { get; private set; }

        /// <summary>
        /// retourne la chaine de connexion pour démarrer les requêtes
        /// </summary>
        /// <returns></returns>
        public string GetConnectionString() => InternalGetConnectionString(false);

        /// <summary>
        /// retourne la chaine de connexion pour l'écrire dans le fichier Log
        /// </summary>
        /// <returns></returns>
        public string GetSecuredConnectionStringForLog() => InternalGetConnectionString(true);

        // ======================================================================================================================
        // ------------------------------------------------------------------------------------------------ PROTECTED METHODS ---
        // ======================================================================================================================

        protected static bool ParseBool(string? boolValue)
        {
            // Null or empty counts as false rather than an error.
            if (string.IsNullOrEmpty(boolValue))
            {
                return false;
            }

            switch (boolValue.Trim().ToUpperInvariant())
            {
                case "TRUE":
                case "YES":
                    return true;

                case "FALSE":
                case "NO":
                    return false;

                default:
                    // Anything else goes to bool.Parse, which throws FormatException for values
                    // such as "1" or "on"; " Yes " is trimmed and matched above, giving true.
                    return bool.Parse(boolValue);
            }
        }

        /// <summary>
        /// MemberNotNull makes the compiler treat DatabaseName as non-null after this call; the
        /// argument is stored as given.
        /// </summary>
        [MemberNotNull(nameof(DatabaseName))]
        protected void SetDatabaseName(string? databaseName)
        {
            DatabaseName = databaseName;
        }
        [MemberNotNull(nameof(DBServerName))]
        protected void SetDBServerName(string? dbServerName)
        {
            DBServerName = dbServerName;
        }

        protected void SetDBServerPort(int dbServerPort)
        {
            DBServerPort = dbServerPort;
        }
        [MemberNotNull(nameof(DBUser))]
        protected void SetDBUser(string? dbUser)
        {
            DBUser = dbUser;
        }

        [MemberNotNull(nameof(DBPassword))]
        protected void SetDBPassword(string? dbPassword)
        {
            DBPassword = dbPassword;
        }
    }
}
