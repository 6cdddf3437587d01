namespace ValroVan.LMS
{
    /// <summary>
    /// Names of the LMS events sent to the events/ endpoint.
    /// </summary>
    public static class Events
    {
        public const string e_AppClosed = "app_closed";
    }
}
