namespace Torderel.CalvaNor.AuthToken.Contract
{
    /// <summary>
    /// Enumerates the possible proxy modes.
    /// </summary>
    public enum ProxyMode
    {
        /// <summary>
        /// Undefined
        /// </summary>
        Undefined,
        /// <summary>
        /// Works without proxy.
        /// </summary>
        NoProxy,
        /// <summary>
        /// Works with system proxy.
        /// </summary>
        SystemProxy,
        /// <summary>
        /// Works with custom proxy.
        /// </summary>
        CustomProxy
    }
}
