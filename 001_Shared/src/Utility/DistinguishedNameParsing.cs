namespace Shared.Utility;

public static class DistinguishedNameParsing
{
    /// <summary>
    /// Gets the Common Names (CN) from a Distinguished Name (DN).
    /// </summary>
    public static List<string> GetCns(string dn)
    {
        // A DN without any CN attribute gives an empty list.
        var parsed = ParseDistinguishedName(dn);

        return parsed
            .Where(pair => pair.Key == "CN")
            .Select(pair => pair.Value)
            .ToList();
    }
    /// <summary>
    /// Parses given DN.
    /// </summary>
    public static List<KeyValuePair<string, string>> ParseDistinguishedName(string? input)
    {
        // Null or empty input gives an empty list rather than one empty pair.
        if (string.IsNullOrEmpty(input))
        {
            return [];
        }

        int index = 0;
        string key = "";
        int startIndex = 0;
        var attributes = new List<KeyValuePair<string, string>>();

        while (index < input.Length)
        {
            char current = input[index++];
            // A backslash also skips the next character, so an escaped '=' or ',' does not split
            // the text. The backslash itself stays in the key or value.
            if (current == '\\')
            {
                index++;
            }
            else if (current == '=')
            {
                int length = index - startIndex - 1;
                key = input[startIndex..(startIndex + length)].Trim();
                startIndex = index;
            }
            else if (current == ',')
            {
                // Values are kept as is; keys are trimmed. For example, "CN=a, O=b" yields
                // ("CN","a") and ("O","b").
                int length = index - startIndex - 1;
                string value = input[startIndex..(startIndex + length)];
                attributes.Add(new KeyValuePair<string, string>(key, value));
                startIndex = index;
            }
        }

        // The text after the last separator becomes the final pair. If a segment has no '=', it
        // reuses the previous key.
        string lastValue = input[startIndex..];
        attributes.Add(new KeyValuePair<string, string>(key, lastValue));
        return attributes;
    }
}
