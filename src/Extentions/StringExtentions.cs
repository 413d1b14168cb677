/*
 * String helpers that rewrite text by character substitution, one replacing a fixed sequence and
 * the other converting single-quoted text toward double quotes. Both return null or empty input
 * unchanged.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Extentions;

public static class StringExtentions
{
    public static string FixIllegalJavaScriptChars(this string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        text = text.Replace(a.aes("", 61138), a.aes("", 58760));
        return text;
    }

    public static string ConvertToJson(this string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var sb = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            // The backslash check reads the input text, not the built output; an unescaped 'a'
            // becomes "a".
            if (text[i] is '\'')
            {
                if (i > 0 && text[i - 1] is '\\')
                {
                    sb.Append(text[i]);
                }
                else
                {
                    sb.Append('"');
                }
            }
            else if (text[i] is '"')
            {
                // An unescaped double quote gets a fixed prefix placed before it.
                if (i > 0 && text[i - 1] is '\\')
                {
                    sb.Append(text[i]);
                }
                else
                {
                    sb.Append(a.aes("", 58627) + text[i]);
                }
            }
            else
            {sb.Append(text[i]);}
        }

        // A fixed substring replacement, then a regular-expression replacement, runs over the
        // whole built text.
        sb = sb.Replace(a.aes("", 58482), a.aes("", 63576));
        return Regex.Replace(sb.ToString(), a.aes("", 60591), a.aes("", 62589));
    }
}
