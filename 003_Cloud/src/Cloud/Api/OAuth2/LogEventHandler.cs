namespace Cloud.Api.OAuth2
{
    /// <summary>
    /// Event for reporting errors/warnings/info on the Rest API.
    /// </summary>
    /// <param name="Log">The log event</param>
    public delegate void LogEventHandler(string Log);

}
