
/*
 * Fetches a document's stored XML from fiscal_docs by Id, giving null when no row matches or the
 * xml column is NULL.
 */
namespace IxteNo.Services;

public static class NfceDocExt
{
    public static string? Xml(this NfceDoc d, Database db) =>
        db.Query("SELECT xml FROM fiscal_docs WHERE id=$i",
            r => r.IsDBNull(0) ? null : r.GetString(0), ("$i", d.Id)).FirstOrDefault();
}
