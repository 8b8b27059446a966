/*
 * Two string normalizers for search indexing. Both first transliterate German umlauts and ß to
 * ASCII, so those letters survive the character filter that follows. One then turns the remaining
 * non-alphanumerics into spaces, while the other deletes them; a null input throws on the first
 * Replace.
 */
using System.Text.RegularExpressions;

namespace ALVEDOR.ArchivIndexerService.WflowJobs;

public static class Helpers
{
    public static string LuceneNormalize(this string myString)
    {
        var temp = myString;
        temp = temp.Replace("ä", "ae");
        temp = temp.Replace("ö", "oe");
        temp = temp.Replace("ü", "ue");

        temp = temp.Replace("Ä", "Ae");
        temp = temp.Replace("Ö", "Oe");
        temp = temp.Replace("Ü", "Ue");
        temp = temp.Replace("ß", "ss");

        // Hyphens are removed instead of spaced, e.g. "Müller-Lüdenscheid & Co." becomes
        // "MuellerLuedenscheid   Co ".
        temp = temp.Replace("-", "");
        temp = Regex.Replace(temp, @"[^A-Za-z0-9]", " ");

        return temp;
    }

    public static string LuceneNormalizeAlleBezuege(this string myString)
    {
        var temp = myString;
        temp = temp.Replace("ä", "ae");
        temp = temp.Replace("ö", "oe");
        temp = temp.Replace("ü", "ue");

        temp = temp.Replace("Ä", "Ae");
        temp = temp.Replace("Ö", "Oe");
        temp = temp.Replace("Ü", "Ue");
        temp = temp.Replace("ß", "ss");

        // Keeps underscores and spaces and deletes everything else, so " -110_42 1uA7" becomes "
        // 110_42 1uA7".
        temp = Regex.Replace(temp, @"[^A-Za-z0-9_ ]", "");
        return temp;
    }
}
