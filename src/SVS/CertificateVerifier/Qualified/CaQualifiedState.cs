using System.Xml.Serialization;

namespace SVS.CertificateVerifier.Qualified
{
    /// <summary>
    /// Qualification status of the service provider
    /// </summary>
    internal enum CaQualifiedState
    {
        /// <summary>
        /// Qualification has been suspended
        /// </summary>
        Suspended = 0,

        /// <summary>
        /// Service provider has retired, discontinued services as an authorized certification authority.
        /// </summary>
        Stopped = 1,

        /// <summary>
        /// CA services are currently running
        /// </summary>
        Active = 2,

        /// <summary>
        /// Qualification has been revoked
        /// </summary>
        Revoked = 3,

        /// <summary>
        /// Qualification state is unknown
        /// </summary>
        Unknown = 4
    };
}
