namespace Cloud.Api.OAuth2
{
    /// <summary>
    /// This specification defines four grant types: authorization code,
/// implicit, resource owner password credentials, and client
/// credentials.  It also provides an extension mechanism for defining
/// additional grant types.
    /// </summary>
    public enum GrantType
    {
        /// <summary>
        /// This specification defines four grant types: authorization code,
/// implicit, resource owner password credentials, and client
/// credentials.  It also provides an extension mechanism for defining
/// additional grant types.
        /// </summary>
        AuthorizationCode,

        /// <summary>
        /// This specification defines four grant types: authorization code,
/// implicit, resource owner password credentials, and client
/// credentials.  It also provides an extension mechanism for defining
/// additional grant types.
        /// </summary>
        Implicit,

        /// <summary>
        /// This specification defines four grant types: authorization code,
/// implicit, resource owner password credentials, and client
/// credentials.  It also provides an extension mechanism for defining
/// additional grant types.
        /// </summary>                         
        ResourceOwnerPasswordCredentials,

        /// <summary>
        /// This specification defines four grant types: authorization code,
/// implicit, resource owner password credentials, and client
/// credentials.  It also provides an extension mechanism for defining
/// additional grant types.
        /// </summary>
        ClientCredentials
    }
}
