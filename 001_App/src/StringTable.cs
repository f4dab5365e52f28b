// Stand-in for the program's hidden-string table. The table's data is not part of this source, so
// nothing is decoded: every id gives "#" followed by the id, and different ids stay different
// strings. What depends on a hidden string's meaning (an address, a key, a file name) does not
// work with it.

/// <summary>The hidden-string lookup, as the code names it in most files.</summary>
internal static class StringLookup
{
    public static string ape(int id) => "#" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string GetString(int id) => ape(id);
}

/// <summary>The same lookup under the name the views use.</summary>
internal static class StringTable
{
    public static string ape(int id) => StringLookup.ape(id);

    public static string Get(int id) => StringLookup.ape(id);
}
