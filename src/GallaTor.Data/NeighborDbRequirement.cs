/*
 * Describes a version condition on another database: its id, a required version number and a
 * comparison mode. EvaluateVersion applies the mode to a given VersionDb, and ToString renders the
 * same condition compactly; the fields are set only by the constructor.
 */
using System;

using GallaTor.Extensions;

namespace GallaTor.Data
{
    public class NeighborDbRequirement
    {
        DBId _dbUid;
        /// <summary>
        /// Plain int, compared directly with the VersionDb passed to EvaluateVersion.
        /// </summary>
        int _requiredVersion;
        DbVersionRequirement _mode;

        public NeighborDbRequirement(DBId dbUid, int version, DbVersionRequirement mode)
        {
            _dbUid = dbUid;
            _requiredVersion = version;
            _mode = mode;
        }

        /// <summary>
        /// The Database to contact
        /// </summary>
        public DBId DatabaseUniqueID => _dbUid;

        /// <summary>
        /// The required version
        /// </summary>
        public int RequiredVersion => _requiredVersion;

        /// <summary>
        /// The evaluation mode
        /// </summary>
        public DbVersionRequirement Mode => _mode;


        // ==============================================================================================================
        // -------------------------------------------------------------------------------------- BOOL EVALUATE VERSION ---
        // ==============================================================================================================

        public bool EvaluateVersion(VersionDb versionToEvaluate)
        {
            // With RequiredVersion 5: minimum accepts 5 and 7 but not 4, exact accepts only 5,
            // maximum accepts 4 and 5 but not 7.
            switch (Mode)
            {
                case DbVersionRequirement.RequireMinimumVersion:
                    return versionToEvaluate >= RequiredVersion;

                case DbVersionRequirement.RequireExactVersion:
                    return versionToEvaluate == RequiredVersion;

                case DbVersionRequirement.RequireMaximumVersion:
                    return versionToEvaluate <= RequiredVersion;

                // Any mode value outside the three handled, such as an undefined enum cast, throws
                // NotImplementedException.
                default:
                    throw new NotImplementedException(CB_Data.NeighborDbRequirement_ModeNotSupported.ToFormatInvariant(Mode));
            }
        }
        // ==============================================================================================================
        // -------------------------------------------------------------------------------------------- OVERRIDES ---
        // ==============================================================================================================

        public override string ToString()
        {
            // Writes the database Id, the operator for the mode and the version, for example the
            // Id followed by >=5 for a minimum of 5; unhandled modes throw as in EvaluateVersion.
            switch (Mode)
            {
                case DbVersionRequirement.RequireMinimumVersion:
                    return $"{this.DatabaseUniqueID.Id}>={this.RequiredVersion}";
                case DbVersionRequirement.RequireExactVersion:
                    return $"{this.DatabaseUniqueID.Id}={this.RequiredVersion}";
                case DbVersionRequirement.RequireMaximumVersion:
                    return $"{this.DatabaseUniqueID.Id}<={this.RequiredVersion}";
                default:
                    throw new NotImplementedException(CB_Data.NeighborDbRequirement_ModeNotSupported.ToFormatInvariant(Mode));
            }
        }
    }
}
