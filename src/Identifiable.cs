namespace ValroVan
{
    /// <summary>
    /// Something known by its id, such as a catalog item sent with a notification.
    /// </summary>
    public interface Identifiable
    {
        string Id { get; }
    }
}
