/*
 * Tells whether information is shown for the running game or for the catalog.
 */
namespace UI.Information
{
    public enum InfoDisplayContext
    {
        Runtime,

        Catalog
    }
}
